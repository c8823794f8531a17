/*
 * Client proxy for the eSign server's document service. Unlike the other proxies, it takes the
 * full endpoint URL, which SignProcess builds. GetHash and SetSignedMsg carry comma-separated
 * lists whose positions pair file ids with fields, digests and signatures.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Com.Dalbero.Ca.Esign
{
    /// <summary>
    /// eSign伺服器(ESignWSE/esignwse.asmx)的Web服務代理
    /// </summary>
    [WebServiceBinding(Name = "ESignWSESoap", Namespace = "http://tempuri.org/")]
    public class ESignWSE : SoapHttpClientProtocol
    {
        /// <summary>
        /// The caller must pass the whole URL, including scheme and service path.
        /// </summary>
        public ESignWSE(string url)
        {
            this.Url = url;
        }

        [SoapDocumentMethod("http://tempuri.org/GetHash", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetHash(string fileIds, string fields)
        {
            // Both lists go as single strings, so "id1,id2" with "f1,f2" asks for two digests in
            // one call.
            object[] results = this.Invoke("GetHash", new object[] { fileIds, fields });
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("http://tempuri.org/SetSignedMsg", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SetSignedMsg(string fileIds, string fields, string signedMsgs, string timeStamp)
        {
            // timeStamp is passed through unchanged, and the reply is the server's comma list of
            // stamps.
            object[] results = this.Invoke("SetSignedMsg", new object[] { fileIds, fields, signedMsgs, timeStamp });
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("http://tempuri.org/UpdateApprovedData", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool UpdateApprovedData(string fileID, string serverID, string caseNo)
        {
            // results[0] is the boxed return value, unboxed here to bool.
            object[] results = this.Invoke("UpdateApprovedData", new object[] { fileID, serverID, caseNo });
            return ((bool)(results[0]));
        }
    }
}
