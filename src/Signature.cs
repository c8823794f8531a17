/*
 * Wraps a message in a CMS SignedData signed with the certificate's private key and returns the
 * encoded bytes. With detached false, the message travels inside the result, so a verifier can
 * read it back from the content.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace eSignXEngine
{
    /// <summary>
    /// CMS(PKCS#7)簽章
    /// </summary>
    public class Signature
    {
        /// <summary>
        /// 用證書對訊息簽章
        /// </summary>
        /// <param name="msg">需要簽署的訊息</param>
        /// <param name="cert">帶私鑰的證書</param>
        /// <param name="detached">true:簽章結果不含訊息內容</param>
        /// <returns>編碼後的SignedCms</returns>
        public static byte[] SignMsg(byte[] msg, X509Certificate2 cert, bool detached)
        {
            ContentInfo contentInfo = new ContentInfo(msg);
            SignedCms signedCms = new SignedCms(contentInfo, detached);
            CmsSigner signer = new CmsSigner(cert);
            signedCms.ComputeSignature(signer);
            return signedCms.Encode();
        }
    }
}
