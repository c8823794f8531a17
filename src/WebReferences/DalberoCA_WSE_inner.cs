/*
 * Client proxy for the CA server's certificate-issuing SOAP service, with its endpoint built from
 * the host passed in.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Com.Dalbero.Ca.CA_WSE_inner
{
    /// <summary>
    /// CA伺服器發證(CA_WSE_inner/DalberoCA_WSE_inner.asmx)的Web服務代理
    /// </summary>
    [WebServiceBinding(Name = "DalberoCA_WSE_innerSoap", Namespace = "http://tempuri.org/")]
    public class DalberoCA_WSE_inner : SoapHttpClientProtocol
    {
        public DalberoCA_WSE_inner(string address)
        {
            this.Url = "http://" + address + "/CA_WSE_inner/DalberoCA_WSE_inner.asmx";
        }

        [SoapDocumentMethod("http://tempuri.org/getUserCert", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string getUserCert(string country, string commonName, string city, string company, string dept, string mail, string realname, string userName, string userType, string validYears, string password)
        {
            // All eleven arguments are sent in declared order as strings, including validYears and
            // password, and the string reply is returned as is.
            object[] results = this.Invoke("getUserCert", new object[] { country, commonName, city, company, dept, mail, realname, userName, userType, validYears, password });
            return ((string)(results[0]));
        }
    }
}
