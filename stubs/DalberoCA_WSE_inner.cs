// Stand-in for the CA server's certificate service (not the real one): issues certificates from its
// own "CN=Dalbero CA" key (made on first start in data/) to the users of users.xml.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace Stubs
{
    [ServiceContract(Namespace = "http://tempuri.org/")]
    public class DalberoCA_WSE_inner
    {
        static string Issued => Path.Combine(Store.Data, "issued.tsv");

        [OperationContract(Action = "http://tempuri.org/getUserCert")]
        public string getUserCert(string country, string commonName, string city, string company, string dept, string mail,
            string realname, string userName, string userType, string validYears, string password)
        {
            if (!Authority.Users().Rows.Cast<System.Data.DataRow>().Any(r => Authority.Same(r["username"], userName))) return "";
            var name = new X500DistinguishedNameBuilder();
            name.AddCountryOrRegion(country);
            name.AddLocalityName(city);
            name.AddOrganizationName(company);
            name.AddOrganizationalUnitName(dept);
            name.AddEmailAddress(mail);
            name.AddCommonName(commonName);
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            using X509Certificate2 ca = CaCertificate();
            DateTimeOffset now = DateTimeOffset.Now;
            using X509Certificate2 issued = request.Create(ca, now.AddMinutes(-5), now.AddYears(int.Parse(validYears)), serial);
            using X509Certificate2 withKey = issued.CopyWithPrivateKey(key);
            lock (Store.Lock)
            {
                File.AppendAllLines(Issued, new[] { withKey.SerialNumber + "\t" + userName.Trim() });
            }
            return Convert.ToBase64String(withKey.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, password));
        }

        internal static string OwnerOf(string serialNumber)
        {
            lock (Store.Lock)
            {
                if (!File.Exists(Issued)) return null;
                return File.ReadAllLines(Issued).Select(l => l.Split('\t'))
                    .Where(r => string.Equals(r[0], serialNumber, StringComparison.OrdinalIgnoreCase)).Select(r => r[1]).FirstOrDefault();
            }
        }

        /// <summary>What the CA publishes for its users to trust it: its certificate, or its (empty) revocation list.</summary>
        internal static byte[] Published(bool revocationList)
        {
            using X509Certificate2 ca = CaCertificate();
            if (!revocationList) return ca.RawData;
            return new CertificateRevocationListBuilder().Build(ca, System.Numerics.BigInteger.One, ca.NotAfter, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>The stand-in's own CA certificate with its key, made on first use.</summary>
        static X509Certificate2 CaCertificate()
        {
            string path = Path.Combine(Store.Data, "ca.pfx");
            lock (Store.Lock)
            {
                if (!File.Exists(path))
                {
                    using RSA key = RSA.Create(2048);
                    var request = new CertificateRequest("CN=Dalbero CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                    using X509Certificate2 ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(20));
                    File.WriteAllBytes(path, ca.Export(X509ContentType.Pkcs12));
                }
                return X509CertificateLoader.LoadPkcs12FromFile(path, null);
            }
        }
    }
}
