/*
 * Client proxy for the CA server's user-information SOAP service. The constructor builds the
 * endpoint from a host, and each method sends a wrapped document/literal call and returns the
 * reply as XML.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace Com.Dalbero.Ca.CAAuthority
{
    /// <summary>
    /// CA伺服器用戶信息(CAAuthority/Authority.asmx)的Web服務代理
    /// </summary>
    [WebServiceBinding(Name = "AuthoritySoap", Namespace = "http://tempuri.org/")]
    public class Authority : SoapHttpClientProtocol
    {
        public Authority(string address)
        {
            this.Url = "http://" + address + "/CAAuthority/Authority.asmx";
        }

        [SoapDocumentMethod("http://tempuri.org/GetUserInfoByUserName", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetUserInfoByUserName(string userName)
        {
            // Invoke looks up the SOAP settings by this method name, so the string must match the
            // attributed method; results[0] holds the return value.
            object[] results = this.Invoke("GetUserInfoByUserName", new object[] { userName });
            return ((XmlNode)(results[0]));
        }

        [SoapDocumentMethod("http://tempuri.org/GetUserInfoByNameAndSerialnumber", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetUserInfoByNameAndSerialnumber(string userName, string serialNumber)
        {
            object[] results = this.Invoke("GetUserInfoByNameAndSerialnumber", new object[] { userName, serialNumber });
            return ((XmlNode)(results[0]));
        }
    }
}
