/*
 * Finds, installs, renews and uses the current user's personal X.509 certificates that were issued
 * under one fixed issuer name, and signs, verifies, encrypts and decrypts messages with them.
 * Every certificate lookup goes through one of the GetCertificate overloads, which scan the
 * CurrentUser "My" store, may show the standard certificate picker, and record the outcome in the
 * shared static fields CertState, CerDays, _CertSerialNumber, _CertThumbprint and TestCert. The
 * SignIn and SignMsg methods build on those lookups, and the SignIn methods put CertState into the
 * exception they throw when no certificate comes back. Installation and renewal ask a remote
 * authority at _SelectAddress for the user's record, fetch a Base64 PFX protected by a password,
 * and import it after deleting store entries with the same subject and issuer names, so
 * _SelectAddress must be set before those calls. All state is static, so concurrent callers
 * overwrite each other's results.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices;
using eSignXEngine;
using Signature = eSignXEngine.Signature;
using System.Collections.Generic;
using System.Data.SqlClient;
using Com.Dalbero.Ca.CAAuthority;
using Com.Dalbero.Ca.CA_WSE_inner;
using Com.Dalbero.Ca.Esign.Properties;

namespace Com.Dalbero.Ca.Esign
{
    /// <summary>
    /// Holds only static members, so the certificate chosen by the last lookup is shared by every
    /// caller in the process.
    /// </summary>
    class Certificate
    {
        /// <summary>
        /// Status code of the last lookup, as a string. "0" means a certificate with a private key
        /// was chosen. "1" means it expires within a month and "2" means it has already expired;
        /// only the three-argument public overload sets these two. "3" means no matching
        /// certificate was found. "4" means the picker was closed without a choice although
        /// candidates existed. "5" means a name, email or issuer filter did not match. "7" means
        /// the chosen certificate has no private key.
        /// </summary>
        public static string CertState = null;
        /// <summary>
        /// Whole days from today's midnight to the chosen certificate's NotAfter, truncated toward
        /// zero. For example, NotAfter at 10:00 two days from today gives a span of 2 days 10
        /// hours, so the value is 2.
        /// </summary>
        public static int CerDays = 0;
        /// <summary>
        /// Marker written by each successful branch ("Test1" to "Test10", or "TestX"), so a caller
        /// can tell which path picked the certificate; none of the shown code reads it.
        /// </summary>
        public static string TestCert = "";
        /// <summary>
        /// Serial number and thumbprint of the certificate most recently accepted by a lookup; a
        /// failed lookup leaves the previous values in place.
        /// </summary>
        public static string _CertSerialNumber = null;
        public static string _CertThumbprint = null;
        /// <summary>
        /// Address given to the authority client and the certificate service client; downCert,
        /// UpdateCertificate and ImportCertInfo need it to be set first.
        /// </summary>
        public static string _SelectAddress;
        public static string _SelectCardMode;
 
        #region Get User Certificate
        /// <summary>
        /// Get Xp User Cert 
        /// </summary>
        /// <returns></returns>
        static X509Certificate2 GetCertificate()
        {
            //获取对象实例
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // 读取本地证书仓库 
            store.Open(OpenFlags.ReadOnly);
            // Candidates are certificates whose issuer simple name equals the fixed name exactly
            // (a case-sensitive match) and that have not expired by the day count below.
            X509Certificate2Collection collection = new X509Certificate2Collection();

            bool IsNotExpired;
            foreach (X509Certificate2 o in store.Certificates)
            {
                // Days is truncated, so a certificate expiring later today gives 0 and is dropped,
                // while one expiring at 10:00 tomorrow gives 1 and is kept.
                IsNotExpired =o.NotAfter.Subtract(DateTime.Today).Days > 0;
                if (o.GetNameInfo(X509NameType.SimpleName, true) == "Dalbero CA")
                {
                    if (IsNotExpired)
                    {
                        collection.Add(o);
                    }
                }
            }
            store.Close();
                
            X509Certificate2 _CurrCert = null;

            // With exactly one candidate no dialog is shown; with none or several, the user must
            // pick one.
            if (collection.Count == 1)
            {
                _CurrCert = collection[0];
                CertState = "0";
                //取得Expire Date 
                CerDays = _CurrCert.NotAfter.Subtract(DateTime.Today).Days;
                TestCert = "Test1";
            }
            else
            {

                //請選擇您的證書,再點擊確認
                X509Certificate2Collection fcollection = X509Certificate2UI.SelectFromCollection(collection, "Selecting Certificate",
                    "請選擇您的證書,再點擊確認:\nPlease select your certificate, and then click OK:", X509SelectionFlag.SingleSelection);
                // The picker returns an empty collection when the user cancels, which leads to the
                // failure codes below.
                if (fcollection.Count > 0)
                {
                    // SingleSelection lets the user choose at most one certificate, so the first
                    // element from the enumerator is the choice.
                    X509Certificate2Enumerator e1 = fcollection.GetEnumerator();
                    e1.MoveNext();
                    _CurrCert = e1.Current;
                    CertState = "0";
                    //取得Expire Date 
                    CerDays = _CurrCert.NotAfter.Subtract(DateTime.Today).Days;
                    TestCert = "Test1";
                }
                else
                {
                    // Code "4" tells apart a user who cancelled with candidates on screen from a
                    // store with no candidates at all ("3").
                    if (collection.Count > 0)
                    {
                        CertState = "4";//選定憑證失敗
                        return null;
                    }
                    CertState = "3";//无证书
                    return null;
                }
            }
            store.Close();
            // Only a certificate with a private key can sign or decrypt, so any other choice ends
            // with code "7" and null, even though CertState was already set to "0" above.
            if (_CurrCert.HasPrivateKey)
            {
                CertState = "0";
                _CertSerialNumber = _CurrCert.SerialNumber;
                _CertThumbprint = _CurrCert.Thumbprint;
                CerDays = _CurrCert.NotAfter.Subtract(DateTime.Today).Days;
                TestCert = "Test2";
                return _CurrCert;
            }
            CertState = "7";
            return null;
        }

        /// <summary>
        /// Unlike the no-argument overload, this one does not filter out expired certificates. It
        /// looks for the certificate whose subject simple name equals sCertName ignoring case, and
        /// uses the picker only when that name does not identify exactly one candidate.
        /// </summary>
        static X509Certificate2 GetCertificate(string sCertName)
        {
            //获取对象实例
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // 读取本地证书仓库 
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection collection = new X509Certificate2Collection();
            foreach (X509Certificate2 o in store.Certificates)
            {
                o.Verify();
                if (o.GetNameInfo(X509NameType.SimpleName, true) == "Dalbero CA")
                {
                    collection.Add(o);
                }
            }
            store.Close();
            // No certificate from the fixed issuer in the store at all gives code "3".
            if (collection.Count < 1)
            {
                CertState = "3";//无证书
                return null;
            }

            //用户名
            if (collection.Count > 1)
            {
                // UserNameNumber counts the candidates whose subject name matches, and iIndex
                // keeps the index of the last match, which is only used when the count is exactly
                // 1.
                int UserNameNumber = 0;
                int iIndex=0;
                // An empty sCertName leaves the count at 0, so with several candidates the picker
                // is always shown.
                if (sCertName != "")
                {
                    for (int i = 0; i < collection.Count; i++)
                    {
                        if (collection[i].GetNameInfo(X509NameType.SimpleName, false).ToUpper() == sCertName.ToUpper())
                        {
                            UserNameNumber++;
                            iIndex = i;
                        }
                    }
                    
                }

                // Zero matches or an ambiguous name both fall back to the picker, which lists all
                // candidates and not only the matching ones.
                if (UserNameNumber > 1 || UserNameNumber==0 )
                {
                    X509Certificate2Collection fcollection = X509Certificate2UI.SelectFromCollection(collection, "Selecting Certificate",
                    "請選擇您的證書--" + sCertName + ",再點擊確認:\nPlease select your certificate, and then click OK:", X509SelectionFlag.SingleSelection);
                    if (fcollection.Count > 0)
                    {
                        if (fcollection[0].HasPrivateKey)
                        {
                            CertState = "0";
                            _CertSerialNumber = fcollection[0].SerialNumber;
                            _CertThumbprint = fcollection[0].Thumbprint;
                            CerDays = fcollection[0].NotAfter.Subtract(DateTime.Today).Days;
                            TestCert = "Test3";
                            return fcollection[0];
                        }
                        else
                        {
                            CertState = "7";
                            return null;
                        }
                    }
                    else
                    {
                        CertState = "4";//选择证书错误
                        return null;
                    }
                }
                else
                {
                    // Exactly one candidate matched by name, so it is used without asking the
                    // user.
                    X509Certificate2 o = collection[iIndex];
                    if (o.HasPrivateKey)
                    {
                        CertState = "0";
                        _CertSerialNumber = o.SerialNumber;
                        _CertThumbprint = o.Thumbprint;
                        CerDays = o.NotAfter.Subtract(DateTime.Today).Days;
                        TestCert = "Test4";
                        return o;
                    }
                    else
                    {
                        CertState = "7";
                        return null;
                    }
                }
            }

            // From here on the store holds exactly one candidate.
            X509Certificate2 _CurrCert = collection[0];

            if (sCertName != "")
            {
                
                // With a name given, the single candidate must carry that name (ignoring case);
                // otherwise the result is code "3" with CerDays reset to 0, the same code as an
                // empty store.
                if (_CurrCert.GetNameInfo(X509NameType.SimpleName, false).ToUpper() == sCertName.ToUpper())
                {
                    if (_CurrCert.HasPrivateKey)
                    {
                        CertState = "0";
                        _CertSerialNumber = _CurrCert.SerialNumber;
                        _CertThumbprint = _CurrCert.Thumbprint;
                        CerDays = _CurrCert.NotAfter.Subtract(DateTime.Today).Days;
                        TestCert = "Test5";
                        return _CurrCert;
                    }
                    else
                    {
                        CertState = "7";
                        return null;
                    }
                }
                else
                {
                    CertState = "3";
                    CerDays = 0;
                    return null;
                }
            }
            else
            {
                // With no name given, the single candidate is accepted as long as it has a private
                // key.
                if (_CurrCert.HasPrivateKey)
                {
                    CertState = "0";
                    _CertSerialNumber = _CurrCert.SerialNumber;
                    _CertThumbprint = _CurrCert.Thumbprint;
                    CerDays = _CurrCert.NotAfter.Subtract(DateTime.Today).Days;
                    TestCert = "Test6";
                    return _CurrCert;
                }
                else
                {
                    CertState = "7";
                    return null;
                }
            }
        }

        /// <summary>
        /// 根據用戶名和發布者查找證書
        /// </summary>
        /// <param name="sCertName">Certificate Name</param>
        /// <param name="sIssuer">Certificate Issuer</param>
        /// <returns></returns>
        static X509Certificate2 GetCertificate(string sCertName, string sIssuer)
        {
            //获取对象实例
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // 读取本地证书仓库 
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection collection = new X509Certificate2Collection();
            foreach (X509Certificate2 o in store.Certificates)
            {
                o.Verify();
                // The store filter already requires the fixed issuer name, so the sIssuer list
                // below can only match when it contains that name.
                if (o.GetNameInfo(X509NameType.SimpleName, true) == "Dalbero CA")//(1) "Dalbero CA"（Subject中的Common Name为用户名/AD Login，发行者为"DALBERO CA"） 
                {
                    collection.Add(o);
                }
            }
            store.Close();
            if (collection.Count < 1)
            {
                CertState = "3";//无证书
                return null;
            }

            //用户名
            if (collection.Count > 1)
            {
                int UserNameNumber = 0;
                int iIndex = 0;
                if (sCertName != "")
                {
                    for (int i = 0; i < collection.Count; i++)
                    {
                        // A candidate counts only if its subject name matches sCertName ignoring
                        // case and its issuer simple name appears in the comma-separated sIssuer
                        // list; for example, sIssuer "X CA,Y CA" accepts the issuer names "X CA"
                        // and "y ca".
                        if (collection[i].GetNameInfo(X509NameType.SimpleName, false).ToUpper() == sCertName.ToUpper()
                            && ContainsString(sIssuer, collection[i].GetNameInfo(X509NameType.SimpleName, true)))
                        {
                            UserNameNumber++;
                            iIndex = i;
                        }
                    }

                }

                // Zero matches or more than one fall back to the picker over all candidates, as in
                // the one-argument overload.
                if (UserNameNumber > 1 || UserNameNumber == 0)
                {
                    X509Certificate2Collection fcollection = X509Certificate2UI.SelectFromCollection(collection, "Selecting Certificate",
                    "請選擇您的證書--" + sCertName + ",再點擊確認:\nPlease select your certificate, and then click OK:", X509SelectionFlag.SingleSelection);
                    if (fcollection.Count > 0)
                    {
                        if (fcollection[0].HasPrivateKey)
                        {
                            CertState = "0";
                            _CertSerialNumber = fcollection[0].SerialNumber;
                            _CertThumbprint = fcollection[0].Thumbprint;
                            CerDays = fcollection[0].NotAfter.Subtract(DateTime.Today).Days;
                            TestCert = "Test7";
                            return fcollection[0];
                        }
                        else
                        {
                            CertState = "7";
                            return null;
                        }
                    }
                    else
                    {
                        CertState = "4";//选择证书错误
                        return null;
                    }
                }
                else
                {
                    X509Certificate2 o = collection[iIndex];
                    if (o.HasPrivateKey)
                    {
                        CertState = "0";
                        _CertSerialNumber = o.SerialNumber;
                        _CertThumbprint = o.Thumbprint;
                        CerDays = o.NotAfter.Subtract(DateTime.Today).Days;
                        TestCert = "Test8";
                        return o;
                    }
                    else
                    {
                        CertState = "7";
                        return null;
                    }
                }
            }

            // The single-candidate path checks only the subject name; sIssuer is not consulted
            // here.
            X509Certificate2 _CurrCert = collection[0];

            if (sCertName != "")
            {

                if (_CurrCert.GetNameInfo(X509NameType.SimpleName, false).ToUpper() == sCertName.ToUpper())
                {
                    if (_CurrCert.HasPrivateKey)
                    {
                        CertState = "0";
                        _CertSerialNumber = _CurrCert.SerialNumber;
                        _CertThumbprint = _CurrCert.Thumbprint;
                        CerDays = _CurrCert.NotAfter.Subtract(DateTime.Today).Days;
                        TestCert = "Test9";
                        return _CurrCert;
                    }
                    else
                    {
                        CertState = "7";
                        return null;
                    }
                }
                else
                {
                    CertState = "3";
                    return null;
                }
            }
            else
            {
                if (_CurrCert.HasPrivateKey)
                {
                    CertState = "0";
                    _CertSerialNumber = _CurrCert.SerialNumber;
                    _CertThumbprint = _CurrCert.Thumbprint;
                    CerDays = _CurrCert.NotAfter.Subtract(DateTime.Today).Days;
                    TestCert = "Test10";
                    return _CurrCert;
                }
                else
                {
                    CertState = "7";
                    return null;
                }
            }
        }
        #endregion

        #region SignIn
        /// <summary>
        /// v1.0過時方法，保留以兼容舊版v1.1
        /// </summary>
        /// <returns></returns>
        internal static string SignIn()
        {
            try
            {
                // A null result is turned into an exception that carries the status code, for
                // example "CertState:4" when the picker was cancelled.
                X509Certificate2 cert = GetCertificate();
                if (cert == null)
                    throw new Exception("CertState:" + CertState);
                string SerialNumber = "";
                // GetSerialNumber returns the bytes least significant first, so the loop walks
                // them backwards to build the usual most-significant-first hex string.
                byte[] serialNum = cert.GetSerialNumber();
                for (int i = serialNum.Length - 1; i >= 0; i--)
                {
                    // ToString("X") drops a leading zero, so PadLeft keeps two digits per byte;
                    // for example 0x0A becomes "A" and then "0A".
                    string s = serialNum[i].ToString("X").PadLeft(2, '0');
                    SerialNumber += s;
                }
                string certName = cert.Subject;
                string effectiveDate = cert.GetEffectiveDateString();
                string expirationDate = cert.GetExpirationDateString();
                string publisher = cert.GetNameInfo(X509NameType.SimpleName, true);
                string thumbprint = cert.Thumbprint;
                // The result is a flat comma-separated string; the subject itself also contains
                // commas, so the receiver has to split with that in mind.
                string resultInfo = certName + ",Publisher=" + publisher + ",SN=" + SerialNumber + ",EffectiveDate=" + effectiveDate + ",ExpirationDate=" + expirationDate + ",Thumbprint=" + thumbprint;
                return resultInfo;
            }
            catch (Exception ex)
            {
                throw ex;
                
            }
            
        }

        /// <summary>
        /// v1.0過時方法，保留以兼容舊版v1.1
        /// </summary>
        /// <returns></returns>
        internal static string SignInNew()
        {
            try
            {
                X509Certificate2 cert = GetCertificate();
                if (cert == null)
                    throw new Exception("CertState:" + CertState);
                string SerialNumber = "";
                byte[] serialNum = cert.GetSerialNumber();
                for (int i = serialNum.Length - 1; i >= 0; i--)
                {
                    string s = serialNum[i].ToString("X").PadLeft(2, '0');
                    SerialNumber += s;
                }
                string certName = cert.Subject;
                // The pattern matches when a quoted value in the subject contains a comma, such as
                // OU="Sales, East"; such a subject needs special handling so the comma inside the
                // quotes survives the separator change.
                var regEx = new Regex("\".*,.*\"");
                var matchPart = regEx.Match(certName);
                if (matchPart.Length > 0)
                { 
                    certName = getNewCertName(certName); 
                }
                else
                { 
                    // Without quoted commas every comma is a field separator, so all of them
                    // become "^", the separator used in the result string below.
                    certName = certName.Replace(",", "^");
                }
                string effectiveDate = cert.GetEffectiveDateString();
                string expirationDate = cert.GetExpirationDateString();
                string publisher = cert.GetNameInfo(X509NameType.SimpleName, true);
                string thumbprint = cert.Thumbprint;
                // Fields are joined with "^" instead of commas, so the receiver can split on "^"
                // even when a subject value keeps a comma.
                string resultInfo = certName + "^Publisher=" + publisher + "^SN=" + SerialNumber + "^EffectiveDate=" + effectiveDate + "^ExpirationDate=" + expirationDate + "^Thumbprint=" + thumbprint;
                return resultInfo;
            }
            catch (Exception ex)
            {
                throw ex;
                
            }

        }

        /// <summary>
        /// 兼容v1.1,v1.2 啟用
        /// </summary>
        /// <param name="sRealname"></param>
        /// <returns></returns>
        internal static string SignInNew2(string sRealname)
        {
            try
            {
                // Looks the certificate up by subject name; the output format is the same as in
                // SignInNew.
                X509Certificate2 cert = GetCertificate(sRealname);
                if (cert == null)
                    throw new Exception("CertState:" + CertState);
                string SerialNumber = "";
                byte[] serialNum = cert.GetSerialNumber();
                for (int i = serialNum.Length - 1; i >= 0; i--)
                {
                    string s = serialNum[i].ToString("X").PadLeft(2, '0');
                    SerialNumber += s;
                }
                string certName = cert.Subject;
                var regEx = new Regex("\".*,.*\"");
                var matchPart = regEx.Match(certName);
                if (matchPart.Length > 0)
                {
                    certName = getNewCertName(certName);
                }
                else
                {
                    certName = certName.Replace(",", "^");
                }
                string effectiveDate = cert.GetEffectiveDateString();
                string expirationDate = cert.GetExpirationDateString();
                string publisher = cert.GetNameInfo(X509NameType.SimpleName, true);
                string thumbprint = cert.Thumbprint;
                string resultInfo = certName + "^Publisher=" + publisher + "^SN=" + SerialNumber + "^EffectiveDate=" + effectiveDate + "^ExpirationDate=" + expirationDate + "^Thumbprint=" + thumbprint;
                return resultInfo;
            }
            catch (Exception ex)
            {
                throw ex;

            }

        }

        /// <summary>
        /// 兼容v1.1~v1.2 啟用
        /// </summary>
        /// <param name="sRealname"></param>
        /// <param name="sIssuer"></param>
        /// <returns></returns>
        internal static string SignInNew3(string sRealname, string sIssuer)
        {
            try
            {
                // Looks the certificate up by name and issuer list.
                X509Certificate2 cert = GetCertificate(sRealname, sIssuer);
                if (cert == null)
                    throw new Exception("CertState:" + CertState);
                string SerialNumber = "";
                byte[] serialNum = cert.GetSerialNumber();
                for (int i = serialNum.Length - 1; i >= 0; i--)
                {
                    string s = serialNum[i].ToString("X").PadLeft(2, '0');
                    SerialNumber += s;
                }
                string certName = cert.Subject;
                var regEx = new Regex("\".*,.*\"");
                var matchPart = regEx.Match(certName);
                if (matchPart.Length > 0)
                {
                    certName = getNewCertName(certName);
                }
                else
                {
                    certName = certName.Replace(",", "^");
                }
                string effectiveDate = cert.GetEffectiveDateString();
                string expirationDate = cert.GetExpirationDateString();
                string thumbprint = cert.Thumbprint;
                // The Publisher field repeats the caller's sIssuer list, not the issuer name read
                // from the certificate.
                string resultInfo = certName + "^Publisher=" + sIssuer + "^SN=" + SerialNumber + "^EffectiveDate=" + effectiveDate + "^ExpirationDate=" + expirationDate + "^Thumbprint=" + thumbprint;
                return resultInfo;
            }
            catch (Exception ex)
            {
                throw ex;

            }

        }

        /// <summary>
        /// Turns subject separators into "^" while keeping commas that sit inside a quoted OU or O
        /// value. For example, CN=Ann, OU="Sales, East", O=Corp becomes CN=Ann^ OU=Sales, East^
        /// O=Corp.
        /// </summary>
        private static string getNewCertName(string sCertNames)
        {

            try
            {

                Regex regEx;Match matchPart;
                // Matches OU="..." or O="..." with a greedy .*, so the match runs to the last
                // quote in the subject and can cover several quoted components at once.
                string rule = "(OU=\\\".*\\\")|(O=\\\".*\\\")";
                regEx = new Regex(rule);
                matchPart = regEx.Match(sCertNames);
                // Separators inside the matched span are converted here, and then the quotes and
                // backslashes are stripped, so only the commas within the quoted values remain.
                string ModifiedOU = matchPart.Value.Replace(", OU=", "^ OU=").Replace(", O=", "^ O=").Replace("\"", "").Replace("\\", "");
                // The matched span is swapped for a "###" placeholder so that the global comma
                // replacement on the next line cannot touch the commas inside it; the span is put
                // back afterwards.
                string certname_Rep = sCertNames.Replace(matchPart.Value, "###");
                certname_Rep = certname_Rep.Replace(",", "^");
                string NewCertName = certname_Rep.Replace("###", ModifiedOU);
                return NewCertName;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// 取的用户证书的方法 允许用户自行选择是否过滤用户Email和用户名
        /// </summary>
        /// <param name="certName"></param>
        /// <param name="email"></param>
        /// <param name="certFilter"></param>
        /// <returns></returns>
        public static X509Certificate2 GetCertificate(string certName, string email, string certFilter)
        {
            try
            {
                X509Certificate2 cert = null;

                // A non-empty certName uses the name lookup, which skips the expiry filter;
                // otherwise only certificates that have not expired are offered.
                if (!string.IsNullOrEmpty(certName))
                {
                    cert = GetCertificate(certName);
                }
                else
                {
                    cert = GetCertificate();
                }

                if (cert == null)
                {
                    return null;
                }

                string certUserName = cert.GetNameInfo(X509NameType.SimpleName, false).ToUpper();

                //增加全局记录

                _CertSerialNumber = cert.SerialNumber;
                _CertThumbprint = cert.Thumbprint;

                DateTime nowDate = DateTime.Now;
                // The one-month warning window is measured from the current time; for example, a
                // certificate expiring in three weeks sets code "1".
                DateTime expireDate2 = DateTime.Now.AddMonths(1);
                CerDays = cert.NotAfter.Subtract(DateTime.Today).Days;
                TestCert = "TestX";
                // An expired certificate is still returned, with code "2", and the later filters
                // are not applied to it; the caller has to check CertState.
                if (cert.NotAfter < nowDate)
                {
                    CertState = "2";
                    return cert;
                }

                // Code "1" is only a warning; if a filter below fails, it is replaced by "5".
                if (cert.NotAfter < expireDate2)
                {
                    CertState = "1";
                }

                // The name comparison ignores case, the same way the lookup compares names.
                if (!string.IsNullOrEmpty(certName) && certName.ToUpper() != certUserName)
                {
                    CertState = "5";
                    return null;
                }

                // The email check compares against the certificate's email name, ignoring case; an
                // empty email skips it.
                if (!string.IsNullOrEmpty(email) && email.ToUpper() != cert.GetNameInfo(X509NameType.EmailName, false).ToUpper())
                {
                    CertState = "5";
                    return null;
                }

                // certFilter has to equal the issuer simple name exactly (ignoring case); it is
                // not a list as in ContainsString.
                if (!string.IsNullOrEmpty(certFilter) && certFilter.ToUpper() != cert.GetNameInfo(X509NameType.SimpleName, true).ToUpper())
                {
                    CertState = "5";
                    return null;
                }
                return cert;
               
            }
            catch (Exception ex)
            {
                // Any failure, including one from the picker, is rethrown with a fixed message
                // prefix and only the inner message, so the original exception type is lost.
                throw new Exception("讀取憑證失敗,請確認程序或憑證安裝正確!\nError Message:" + ex.Message);
            }
          
        }

        #endregion

        #region 證書驗證
        /// <summary>
        /// Gets the user's record from the authority, has the certificate service issue a PFX
        /// protected by sPwd, and installs it. It returns false when the record has no rows or the
        /// service returns an empty string.
        /// </summary>
        internal static bool downCert(string sUserNo, string sPwd)
        {
            bool bRtn = false;
            Authority ATydl = new Authority(_SelectAddress);
            XmlNode userXml = ATydl.GetUserInfoByUserName(sUserNo);

            DataSet ds = new DataSet();
            System.IO.StringReader xmlSR = new System.IO.StringReader(userXml.OuterXml);
            XmlTextReader reader = new XmlTextReader(xmlSR);
            // DTD processing is prohibited before the authority's XML is loaded into the DataSet.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            ds.ReadXml(reader);

            // Only the first row of the first table is used; the columns country, city, company,
            // dept, mail, realname and username must exist, or the indexer throws.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                string country = ds.Tables[0].Rows[0]["country"].ToString().Trim();
                string city = ds.Tables[0].Rows[0]["city"].ToString().Trim();
                string company = ds.Tables[0].Rows[0]["company"].ToString().Trim();
                string dept = ds.Tables[0].Rows[0]["dept"].ToString().Trim();
                string mail = ds.Tables[0].Rows[0]["mail"].ToString().Trim();
                string realname = ds.Tables[0].Rows[0]["realname"].ToString().Trim();
                string userIden = ds.Tables[0].Rows[0]["username"].ToString().Trim();
                string UserType = "1";
                DalberoCA_WSE_inner foxcs = new DalberoCA_WSE_inner(_SelectAddress);
                // The username value is passed both as the second and as the eighth argument, and
                // sPwd becomes the password of the returned PFX, which installCertBody needs to
                // open it.
                string userCert = foxcs.getUserCert(country, userIden, city, company, dept, mail, realname, userIden, UserType, "1", sPwd);
                if (!string.IsNullOrEmpty(userCert))
                {
                    bRtn = installCertBody(userIden, Convert.FromBase64String(userCert), sPwd);
                }
            }
            return bRtn;

        }

        /// <summary>
        /// // 證書入庫
        /// </summary>
        /// <param name="pName"></param>
        /// <param name="CertData"></param>
        /// <param name="Pwd"></param>
        /// <returns></returns>
        public static bool installCertBody(string pName, byte[] CertData, string Pwd)
        {
            X509Store store = null;
            try
            {
                store =
                    new X509Store(StoreName.My, StoreLocation.CurrentUser);

                // The store must be opened ReadWrite for the Remove and Add calls below.
                store.Open(OpenFlags.ReadWrite);

                X509Certificate2Collection certs = store.Certificates;
                for (int i = 0; i <= certs.Count - 1; i++)
                {
                    string tmpName = certs[i].GetNameInfo(X509NameType.SimpleName, true);
                    string certName = certs[i].GetNameInfo(X509NameType.SimpleName, false);

                    // The issuer is compared in upper case, so any casing of the fixed name
                    // matches, but the subject name must equal pName exactly.
                    if (tmpName.ToUpper() == "DALBERO CA" && certName == pName)
                    {
                        store.Remove(certs[i]);
                    }
                }

                // Exportable lets the private key be exported later, and PersistKeySet keeps the
                // key after this object is released, so the installed certificate can still sign
                // afterwards.
                X509Certificate2 cert = new X509Certificate2(CertData,
                    Pwd, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                store.Add(cert);
                store.Close();
                return true;

            }
            catch (Exception ex)
            {
                store.Close();
                throw new Exception("憑證安裝失敗!\nError Message:" + ex.Message);

            }
        }

        /// <summary>
        /// 測試用
        /// </summary>
        /// <returns></returns>
        internal static string GetUserCertsInfo()
        {
            //获取对象实例
            X509Store store = null;
            try
            {
                store =
                    new X509Store(StoreName.My, StoreLocation.CurrentUser);

                // 读取本地证书仓库 
                store.Open(OpenFlags.ReadOnly);

                // 构造一个集合接收此服务器证书 
                List<CertNode> CertNodes = new List<CertNode>();

                foreach (X509Certificate2 o in store.Certificates)
                {
                    if (o.GetNameInfo(X509NameType.SimpleName, true).ToUpper() == "DALBERO CA")
                    {
                        CertNode node = new CertNode();
                        // Name and email are stored in upper case and dates as fixed-format
                        // strings; ValidDays uses the same truncated day count as CerDays.
                        node.CN = o.GetNameInfo(X509NameType.SimpleName, false).ToUpper();
                        node.Email = o.GetNameInfo(X509NameType.EmailName, false).ToUpper();
                        node.expireDate = o.NotAfter.ToString("yyyy-MM-dd");
                        node.SN = o.SerialNumber;
                        node.NotBefore = o.NotBefore.ToString("yyyy-MM-dd HH:mm:ss");
                        node.UserNumber = "";
                        node.ValidDays = o.NotAfter.Subtract(DateTime.Today).Days;
                        CertNodes.Add(node);
                    }

                }

                store.Close();
                return JsonHelper<CertNode>.GetTTListJson(CertNodes);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

        }

        /// <summary>
        /// 隨機生成指定位數長的字符串密碼
        /// </summary>
        /// <param name="length">需要長度</param>
        /// <returns></returns>
        private static string GetRandomPassword(int length)
        {
            byte[] b = new byte[length / 2];
            new RNGCryptoServiceProvider().GetNonZeroBytes(b);
            StringBuilder sb = new StringBuilder(length);
            for (int i = 0; i < b.Length; i++)
            {
                sb.Append(string.Format("{0:X2}", b[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 根據SN更新憑證
        /// </summary>
        /// <param name="SN"></param>
        /// <returns></returns>
        internal static string UpdateCertificate(string SN)
        {
            try
            {
                // This message stays the result when no store certificate has this exact serial
                // string.
                string msg = "IE not find Certificate SN:" + SN;
                string userCert = "";

                // The password only protects the PFX between the service and InputCertInfo, which
                // opens it with the same value.
                string pwds = GetRandomPassword(6);
                X509Store store =
                        new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 o in store.Certificates)
                {
                    string serialNumber = o.SerialNumber;
                    // The comparison is exact and case-sensitive against the SerialNumber
                    // property, so SN must be written the way that property writes it.
                    if (serialNumber == SN)
                    {
                        string userName = o.GetNameInfo(X509NameType.SimpleName, false);

                        Authority ATydl = new Authority(_SelectAddress);
                        XmlNode xmlNode = ATydl.GetUserInfoByNameAndSerialnumber(userName, SN);

                        DataSet ds = new DataSet();
                        System.IO.StringReader xmlSR = new System.IO.StringReader(xmlNode.OuterXml);
                        XmlTextReader reader = new XmlTextReader(xmlSR);
                        reader.DtdProcessing = DtdProcessing.Prohibit;
                        ds.ReadXml(reader);

                        if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                        {
                            string country = ds.Tables[0].Rows[0]["country"].ToString().Trim();
                            string city = ds.Tables[0].Rows[0]["city"].ToString().Trim();
                            string company = ds.Tables[0].Rows[0]["company"].ToString().Trim();
                            string dept = ds.Tables[0].Rows[0]["dept"].ToString().Trim();
                            string mail = ds.Tables[0].Rows[0]["mail"].ToString().Trim();
                            string realname = ds.Tables[0].Rows[0]["realname"].ToString().Trim();
                            string userIden = ds.Tables[0].Rows[0]["username"].ToString().Trim();
                            string UserType = "1";
                            //用戶證書存在 再取證書
                            DalberoCA_WSE_inner foxcs = new DalberoCA_WSE_inner(_SelectAddress);
                            userCert = foxcs.getUserCert(country, userIden, city, company, dept, mail, realname, userIden, UserType, "1", pwds);
                            // Both branches break, so only the first certificate carrying this
                            // serial is processed.
                            break;
                        }
                        else
                        {
                            msg = "CA Center not find Certificate SN:" + SN;
                            break;
                        }

                    }
                }
                store.Close();

                // A service answer that is null or empty leaves msg as it was, with no import.
                if (!string.IsNullOrEmpty(userCert))
                {
                    msg = InputCertInfo(userCert, pwds);
                }

                return msg;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Lets the user pick a certificate with the no-argument lookup, then renews that one; a
        /// failed lookup returns "CertState:" followed by the code instead of throwing.
        /// </summary>
        internal static string UpdateSelectedCert()
        {

            X509Certificate2 cert = GetCertificate();
            if (cert == null)
                return "CertState:" + CertState;
            return UpdateCertificate(cert.SerialNumber);
        }

        /// <summary>
        /// 将证书写入本地
        /// </summary>
        /// <param name="sCertBase64">Base64String类型的证书</param>
        /// <param name="sPwd"></param>
        /// <returns></returns>
        static string InputCertInfo(string sCertBase64, string sPwd)
        {
            try
            {
                byte[] bt = Convert.FromBase64String(sCertBase64);
                // MachineKeySet stores the private key in the machine key container, while the
                // certificate itself goes into the current user's store; PersistKeySet keeps the
                // key after import.
                X509Certificate2 cert = new X509Certificate2(bt, sPwd, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                //导入证书前先删除本地证书库中账号相同的证书，否则会导致导入的证书不能显示
                string sUserName = cert.GetNameInfo(X509NameType.SimpleName, false).ToLower();
                string sPublisher = cert.GetNameInfo(X509NameType.SimpleName, true).ToLower();
                for (int i = 0; i < store.Certificates.Count; i++)
                {
                    string sUserNameLocal = store.Certificates[i].GetNameInfo(X509NameType.SimpleName, false).ToLower();
                    string sPublisherLocal = store.Certificates[i].GetNameInfo(X509NameType.SimpleName, true).ToLower();
                    // Both names are compared in lower case, so entries differing only in letter
                    // case count as the same account and are removed.
                    if (sUserNameLocal == sUserName && sPublisher == sPublisherLocal)
                    {
                        store.Remove(store.Certificates[i]);
                    }
                }

                store.Add(cert);
                store.Close();
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 將證書寫到用戶證書庫里
        /// </summary>
        /// <param name="xCert"></param>
        /// <returns></returns>
        static string InputCertInfo(X509Certificate2 xCert)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);

                //导入证书前先删除本地证书库中账号相同的证书，否则会导致导入的证书不能显示
                string sUserName = xCert.GetNameInfo(X509NameType.SimpleName, false).ToLower();
                string sPublisher = xCert.GetNameInfo(X509NameType.SimpleName, true).ToLower();
                for (int i = 0; i < store.Certificates.Count; i++)
                {
                    string sUserNameLocal = store.Certificates[i].GetNameInfo(X509NameType.SimpleName, false).ToLower();
                    string sPublisherLocal = store.Certificates[i].GetNameInfo(X509NameType.SimpleName, true).ToLower();
                    if (sUserNameLocal == sUserName && sPublisher == sPublisherLocal)
                    {
                        store.Remove(store.Certificates[i]);
                    }
                }

                store.Add(xCert);
                store.Close();
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Issues and installs a new certificate for empno after checking that the caller's mail
        /// (ignoring case) and realname (exact match) equal the authority's record. It returns
        /// "OK", an import error message, or one of three fixed failure texts.
        /// </summary>
        public static string ImportCertInfo(string empno, string mail, string realname)
        {

            //更改获取证书方式  直接从CA系统获取
            Authority tydl = new Authority(_SelectAddress);
            // This first lookup result is not read; the checks below use the second lookup.
            XmlNode uN = tydl.GetUserInfoByUserName(empno);

            string pwd = GetRandomPassword(6);
            string userCert = "";

            Authority ATydl = new Authority(_SelectAddress);
            XmlNode userXml = ATydl.GetUserInfoByUserName(empno);

            DataSet ds = new DataSet();
            System.IO.StringReader xmlSR = new System.IO.StringReader(userXml.OuterXml);
            XmlTextReader reader = new XmlTextReader(xmlSR);
            reader.DtdProcessing = DtdProcessing.Prohibit;
            ds.ReadXml(reader);

            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                string sMail_db = ds.Tables[0].Rows[0]["mail"].ToString().Trim();
                string sRealname_db = ds.Tables[0].Rows[0]["realname"].ToString().Trim();

                // Without this check any caller could request a certificate for another employee
                // number, so a mismatch stops before the service is called.
                if (mail.ToLower() != sMail_db.ToLower() || realname != sRealname_db)
                {
                    return "mail or realname is invalid";
                }
               
                string country = ds.Tables[0].Rows[0]["country"].ToString().Trim();
                string city = ds.Tables[0].Rows[0]["city"].ToString().Trim();
                string company = ds.Tables[0].Rows[0]["company"].ToString().Trim();
                string dept = ds.Tables[0].Rows[0]["dept"].ToString().Trim();
                string userIden = ds.Tables[0].Rows[0]["username"].ToString().Trim();
                string UserType = "1";
                //用戶證書存在 再取證書
                DalberoCA_WSE_inner foxcs = new DalberoCA_WSE_inner(_SelectAddress);
                // The caller's mail and realname are sent to the service, not the values from the
                // record; after the check above they differ from the record at most in the letter
                // case of mail.
                userCert = foxcs.getUserCert(country, userIden, city, company, dept, mail, realname, userIden, UserType, "1", pwd);
                if (!string.IsNullOrEmpty(userCert))
                {
                    return InputCertInfo(userCert, pwd);
                }
                else
                {
                    return "no ca info";
                }
            }



            // This text is returned when the authority record has no rows.
            return "CA is not exists";
        }

        #endregion

        #region SignMsg
        /// <summary>
        /// v1.2以前
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        internal static byte[] SignMsg(byte[] msg)
        {
            byte[] SignMessage = null;
            try
            {
                X509Certificate2 myCert = GetCertificate();
                SignMessage = Signature.SignMsg(msg, myCert, false);
            }
            catch (Exception ex)
            {
            }
            return SignMessage;

        }

        /// <summary>
        /// v1.2備用方法指定證書
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        internal static byte[] SignMsg2(byte[] msg, string sRealname)
        {
            byte[] SignMessage = null;
            try
            {
                X509Certificate2 myCert = GetCertificate(sRealname);
                SignMessage = Signature.SignMsg(msg, myCert, false);
            }
            catch (Exception ex)
            {
            }
            return SignMessage;

        }

        /// <summary>
        /// v1.2啟用方法
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="sRealname"></param>
        /// <param name="sIssuer"></param>
        /// <returns></returns>
        internal static byte[] SignMsg3(byte[] msg, string sRealname, string sIssuer)
        {
            byte[] SignMessage = null;
            try
            {
                X509Certificate2 myCert = GetCertificate(sRealname, sIssuer);
                SignMessage = Signature.SignMsg(msg, myCert, false);
            }
            catch (Exception ex)
            {
            }
            return SignMessage;

        }
        #endregion

        #region VerifyMsg

        /// <summary>
        /// 驗簽
        /// </summary>
        /// <param name="encodedSignedCms"></param>
        /// <param name="origMsg"></param>
        /// <returns></returns>
        internal static bool VerifyMsg(byte[] encodedSignedCms, out string origMsg)
        {
            // Prepare encoded/signed message container.
            SignedCms signedCms = new SignedCms();

            // Decode signed message.
            signedCms.Decode(encodedSignedCms);

            // Decode runs before this try, so input that is not valid CMS throws to the caller
            // instead of returning false.
            try
            {
                string sPublicKey = string.Empty;
                string sPublisher = string.Empty;

                // Verify signature and the signer's certificate chain. Throw if message not valid.
                signedCms.CheckSignature(false);

                X509Certificate2Enumerator enumerator = signedCms.Certificates.GetEnumerator();

                // When the message carries several certificates, only the last one's subject and
                // public key end up in the result.
                while (enumerator.MoveNext())
                {
                    X509Certificate2 xc = enumerator.Current;
                    sPublisher = xc.SubjectName.Name;
                    sPublicKey = xc.GetPublicKeyString();
                }

                // The field named MsgHashCode holds the signed content itself, decoded as UTF-8.
                origMsg = "MsgHashCode=" + System.Text.Encoding.UTF8.GetString(signedCms.ContentInfo.Content) + ",SubjectName=" + sPublisher + ",PublicKey=" + sPublicKey;
            }
            catch (CryptographicException e)
            {
                origMsg = null;
                return false;
            }
            return true;
        }
        #endregion

        #region Common Function

        /// <summary>
        /// Produces an attached PKCS#7/CMS signature over the UTF-8 bytes of sMsg, so the encoded
        /// result carries the text as well as the signature; any failure returns null.
        /// </summary>
        public static byte[] SignMsg(X509Certificate2 myCert, string sMsg)
        {
            byte[] sMessage = Encoding.UTF8.GetBytes(sMsg);
            byte[] SignMessage = null;
            try
            {
                ContentInfo contentInfo = new ContentInfo(sMessage);

                SignedCms signedCms = new SignedCms(contentInfo);

                // The signer uses the certificate's private key, so myCert must have one for
                // ComputeSignature to succeed.
                CmsSigner signer = new CmsSigner(myCert);

                signedCms.ComputeSignature(signer);
                SignMessage = signedCms.Encode();
            }
            catch (Exception ex)
            {
            }
            return SignMessage;
        }

        /// <summary>
        /// DES-encrypts the text and returns upper-case hex with two digits per byte. The plaintext
        /// uses the system default code page, so Decrypt must run with the same code page to get
        /// the text back.
        /// </summary>
        public static string Encrypt(string pToEncrypt, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Encoding.Default.GetBytes(pToEncrypt);
            byte[] keyArray = Encoding.UTF8.GetBytes(sKey);
            // The key is the UTF-8 bytes of sKey fitted to DES's 8 bytes: longer keys are cut to
            // their first 8 bytes, and shorter ones are padded with zero bytes, so "abc" becomes
            // the three letters plus five zero bytes. The IV is always the same 8 bytes as the
            // key.
            if (keyArray.Length != 8)
                if (keyArray.Length > 8)
                {
                    des.Key = new byte[8] { keyArray[0], keyArray[1], keyArray[2], keyArray[3], keyArray[4], keyArray[5], keyArray[6], keyArray[7] };
                    des.IV = new byte[8] { keyArray[0], keyArray[1], keyArray[2], keyArray[3], keyArray[4], keyArray[5], keyArray[6], keyArray[7] };

                }
                else
                {
                    Array.Resize(ref keyArray, 8);
                    des.Key = keyArray;
                    des.IV = keyArray;
                }
            else
            {
                des.Key = Encoding.UTF8.GetBytes(sKey);
                des.IV = Encoding.UTF8.GetBytes(sKey);
            }

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock writes the padded last block; without it the output would lack its
            // final block.
            cs.FlushFinalBlock();
            StringBuilder ret = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                ret.AppendFormat("{0:X2}", b);
            }

            return ret.ToString();
        }

        /// <summary>
        /// Reverses Encrypt: it parses hex pairs back to bytes, derives the key and IV the same
        /// way, and decodes the result with the default code page.
        /// </summary>
        public static string Decrypt(string pToDecrypt, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // Length/2 rounds down, so a trailing odd hex digit is ignored; for example "0A1"
            // gives one byte.
            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                // Convert.ToInt32 with base 16 throws on characters that are not hex digits, and
                // the exception reaches the caller.
                int i = (Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16));
                inputByteArray[x] = (byte)i;
            }
            byte[] keyArray = Encoding.UTF8.GetBytes(sKey);
            if (keyArray.Length != 8)
                if (keyArray.Length > 8)
                {
                    des.Key = new byte[8] { keyArray[0], keyArray[1], keyArray[2], keyArray[3], keyArray[4], keyArray[5], keyArray[6], keyArray[7] };
                    des.IV = new byte[8] { keyArray[0], keyArray[1], keyArray[2], keyArray[3], keyArray[4], keyArray[5], keyArray[6], keyArray[7] };
                }
                else
                {
                    Array.Resize(ref keyArray, 8);
                    des.Key = keyArray;
                    des.IV = keyArray;
                }
            else
            {
                des.Key = Encoding.UTF8.GetBytes(sKey);
                des.IV = Encoding.UTF8.GetBytes(sKey);
            }

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // The final block's padding is checked here, so a wrong key usually throws at this
            // point.
            cs.FlushFinalBlock();
            return Encoding.Default.GetString(ms.ToArray());
        }



        /// <summary>
        /// Decrypts ENMsg with the certificate's RSA private key using PKCS#1 v1.5 padding (fOAEP
        /// false) and returns the text as UTF-8; any failure, including a key that is not an
        /// RSACryptoServiceProvider, is rethrown with a fixed message prefix.
        /// </summary>
        public static string DNMsgByCert(ref X509Certificate2 myX509Certificate2, byte[] ENMsg)
        {
            try
            {
                RSACryptoServiceProvider myRSA = myX509Certificate2.PrivateKey as RSACryptoServiceProvider;

                byte[] bytDecry = myRSA.Decrypt(ENMsg, false);
                string strDncData = System.Text.Encoding.UTF8.GetString(bytDecry);

                return strDncData;
            }
            catch (Exception ex)
            {
                throw new Exception( "憑證解密失敗,請重試!\nError Message:" + ex.Message);
            }

        }

        #endregion

        #region 私有函数
        /// <summary>
        /// Returns the cleaned text of the first node that matches the XPath, or "" when none
        /// matches.
        /// </summary>
        private static string GetNodeValue(XmlDocument pXmlDoc, string pXPath)
        {
            XmlNode xmlNode = pXmlDoc.SelectSingleNode(pXPath);
            if (xmlNode != null)
                return FormatString(xmlNode.InnerText);
            return "";
        }

        private static string GetNodeValue(XmlNode pXmlDoc, string pXPath)
        {
            // Removes "/NewDataSet" from the path, so DataSet-style paths can be used on a single
            // node; for example "/NewDataSet/Table/mail" becomes "/Table/mail".
            XmlNode xmlNode = pXmlDoc.SelectSingleNode(pXPath.Replace("/NewDataSet", ""));
            if (xmlNode != null)
                return FormatString(xmlNode.InnerText);
            return "";
        }

        /// <summary>
        /// Turns "&lt;br /&gt;" tags (in lower or upper case only) into CRLF and trims the text.
        /// Null or whitespace-only input returns "".
        /// </summary>
        private static string FormatString(string pSrc)
        {
            if (pSrc == null || pSrc.Trim() == "")
                return "";
            string ret = pSrc;
            ret = ret.Replace("<br />", "\r\n");
            ret = ret.Replace("<BR />", "\r\n");
            // Trim already strips CR and LF at both ends; the loop checks the ends again and stops
            // as soon as neither is CR or LF.
            ret = ret.Trim();
            while (true)
            {
                if (ret[0] == '\r' || ret[0] == '\n')
                    ret = ret.Remove(0);
                else if (ret[ret.Length - 1] == '\r' || ret[ret.Length - 1] == '\n')
                    ret = ret.Remove(ret.Length - 1);
                else
                    break;
            }
            return ret;
        }

        #region UserCert

        #region ContainsString
        /// <summary>
        /// 判斷一個字符串中是否包含在另一個字符串（")中出現一次
        /// </summary>
        /// <param name="sContainList">檢查中匹配的文本 </param>
        /// <param name="sInput">目標文本</param>
        /// <returns></returns>
        static bool ContainsString(string sContainList, string sInput)
        {
            string[] strlist = sContainList.Split(new char[] { ',' });
            foreach (string s in strlist)
            {
                if (sInput.ToUpper() == s.ToUpper())
                {
                    return true;
                }
            }
            return false;
        }
        #endregion


        #endregion

        #region 暫時無用

        /// <summary>
        /// Maps a numeric status to English text: 0 to 13, several values from 129 to 142 (with a
        /// "T." prefix) and 255 have their own texts, and every other value gives "Unknown Error".
        /// </summary>
        static string GetMsgError(int iError)
        {
            string strMsg = "";
            switch (iError)
            {
                case 0:
                    strMsg = "OK";
                    break;
                case 1:
                    strMsg = "No Reader";
                    break;
                case 2:
                    strMsg = "No Card Inserted";
                    break;
                case 3:
                    strMsg = "No Response";
                    break;
                case 4:
                    strMsg = "Unknown Card Type";
                    break;
                case 5:
                    strMsg = "Connect Card First";
                    break;
                case 6:
                    strMsg = "Offset Error";
                    break;
                case 7:
                    strMsg = "Length Error";
                    break;
                case 8:
                    strMsg = "Pin Blocked";
                    break;
                case 9:
                    strMsg = "Pin Error";
                    break;
                case 10:
                    strMsg = "Key Blocked";
                    break;
                case 11:
                    strMsg = "Key Error";
                    break;
                case 12:
                    strMsg = "Id Out Of Range";
                    break;
                case 13:
                    strMsg = "Access Denied";
                    break;
                case 129:
                    strMsg = "T. No Reader";
                    break;
                case 130:
                    strMsg = "T. No Card Inserted";
                    break;
                case 131:
                    strMsg = "T. No Response";
                    break;
                case 132:
                    strMsg = "T. Unknown Card Type";
                    break;
                case 133:
                    strMsg = "T. Connect Card First";
                    break;
                case 139:
                    strMsg = "T. Key Blocked";
                    break;
                case 140:
                    strMsg = "T. Key Error";
                    break;
                case 141:
                    strMsg = "T. Out of range";
                    break;
                case 142:
                    strMsg = "T. Permission Error";
                    break;
                case 255:
                    strMsg = "Error";
                    break;
                default:
                    strMsg = "Unknown Error";
                    break;
            }
            return strMsg;
        }


        #endregion
        #endregion
    }
}
