// Stand-in servers (not the real ones): the eSign server (ESignWSE) and the CA server (Authority,
// DalberoCA_WSE_inner) that the control calls, serving the SOAP contract of services.md on their own
// data: the users in users.xml, the documents in documents/ (named by GUID), and what they record in data/.
// The CA's certificate and revocation list are published under /CertEnroll/ for its users to trust it.
using SoapCore;
using Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSoapCore();
builder.Services.AddSingleton<ESignWSE>();
builder.Services.AddSingleton<Authority>();
builder.Services.AddSingleton<DalberoCA_WSE_inner>();
var app = builder.Build();
var soap = (IApplicationBuilder)app;
void Serve<T>(string path) where T : class => soap.UseSoapEndpoint<T>(o =>
{
    o.Path = path;
    o.SoapSerializer = SoapSerializer.XmlSerializer;
    o.EncoderOptions = new[] { new SoapEncoderOptions { MessageVersion = System.ServiceModel.Channels.MessageVersion.Soap11 } };
});
Serve<ESignWSE>("/ESignWSE/esignwse.asmx");
Serve<Authority>("/CAAuthority/Authority.asmx");
Serve<DalberoCA_WSE_inner>("/CA_WSE_inner/DalberoCA_WSE_inner.asmx");
app.MapGet("/", () => "stand-in servers");
app.MapGet("/CertEnroll/DalberoCA.cer", () => Results.Bytes(DalberoCA_WSE_inner.Published(false), "application/pkix-cert"));
app.MapGet("/CertEnroll/DalberoCA.crl", () => Results.Bytes(DalberoCA_WSE_inner.Published(true), "application/pkix-crl"));
app.Run();

namespace Stubs
{
    /// <summary>Where the stand-in keeps its data.</summary>
    static class Store
    {
        public static readonly string Root = Directory.GetCurrentDirectory();
        public static string Documents => Path.Combine(Root, "documents");
        public static string Data => Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
        public static readonly object Lock = new object();
    }
}
