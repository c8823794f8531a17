/*
 * Client proxy for the version service: getAppVerInfo sends an application name and returns the
 * server's string reply.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Com.Dalbero.Ca.Esign
{
    /// <summary>
    /// 版本服務(YiDongService/YiDongService.asmx)的Web服務代理
    /// </summary>
    [WebServiceBinding(Name = "YiDongServiceSoap", Namespace = "http://tempuri.org/")]
    public class YiDongService : SoapHttpClientProtocol
    {
        public YiDongService(string address)
        {
            this.Url = "http://" + address + "/YiDongService/YiDongService.asmx";
        }

        [SoapDocumentMethod("http://tempuri.org/getAppVerInfo", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string getAppVerInfo(string appName)
        {
            object[] results = this.Invoke("getAppVerInfo", new object[] { appName });
            return ((string)(results[0]));
        }
    }
}
