/*
 * Exercises PdfSigner's certificate calls end to end: signing in, signing and verifying message
 * hashes, and listing, installing and renewing certificates. The tests share SignerFixture through
 * the "Signer" collection, so xUnit runs them one at a time. Each constructor resets the fixture's
 * certificate store first. Checks go through the returned strings and then through the
 * certificates found in the store.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;
using Signer = Com.Dalbero.Ca.Esign.PdfSigner.PdfSigner;

namespace PdfSigner.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which matters because they all change
    /// the same certificate stores.
    /// </summary>
    [Collection("Signer")]
    public class CertificateJobsTests
    {
        const string OtherUser = "F7654321";
        const string OtherMail = "meihua.li@dalbero.example";
        const string OtherName = "李美華";
        readonly SignerFixture fixture;

        public CertificateJobsTests(SignerFixture fixture)
        {
            this.fixture = fixture;
            // xUnit builds a new instance for each test, so every test starts from a freshly reset
            // store.
            fixture.ResetStore();
        }

        static X509Certificate2 Installed(string user)
        {
            // Single throws on zero or on several matches, so each call also proves that exactly
            // one certificate exists for that user.
            return SignerFixture.StoreCertificates().Single(c => c.GetNameInfo(X509NameType.SimpleName, false) == user);
        }

        [Fact]
        public void SignInAnswersTheCertificateOrNullWithAMessage()
        {
            X509Certificate2 cert = Installed(SignerFixture.User);
            Signer signer = new Signer();

            // SignIn answers the subject, then the publisher and serial joined by commas, with
            // more fields after.
            Assert.StartsWith(cert.Subject + ",Publisher=Dalbero CA,SN=" + cert.SerialNumber + ",", signer.SignIn());
            // The padded user name still matches, so the name is trimmed before lookup; SignInNew3
            // joins the same fields with ^ and ends with the thumbprint.
            string info = signer.SignInNew3(" " + SignerFixture.User + " ", "Dalbero CA");
            Assert.Contains("CN=" + SignerFixture.User + "^Publisher=Dalbero CA^SN=" + cert.SerialNumber + "^", info);
            Assert.EndsWith("^Thumbprint=" + cert.Thumbprint, info);

            string missing = "", text = null;
            // Signing in as an unknown user gives null and shows exactly one message box with this
            // caption; the callback also captures its text.
            var captions = SignerFixture.ClosingForms(() => missing = signer.SignInNew2("NOBODY"), f =>
            {
                // Mono's message box keeps its text in msgbox_text.
                text = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                return true;
            });
            Assert.Null(missing);
            Assert.Equal(new[] { "eSignX簽核引擎友情提醒--憑證錯誤" }, captions);
            // The message carries the certificate state code, 3 here.
            Assert.Equal("讀取憑證相關信息失敗!CertState:3", text);
        }

        static string HashOf(string msg)
        {
            // Base64 of the SHA-256 digest of the UTF-8 message.
            return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(msg)));
        }

        [Fact]
        public void SignMsgHashSignsTheMessagesHash()
        {
            byte[] encoded = Convert.FromBase64String(new Signer().SignMsgHash3("hello", SignerFixture.User, "Dalbero CA"));

            SignedCms cms = new SignedCms();
            cms.Decode(encoded);
            // CheckSignature(true) checks only the signature, not the certificate chain.
            cms.CheckSignature(true);
            // The signed content is the base64 digest text itself, as UTF-8 bytes, not the raw
            // digest.
            Assert.Equal(HashOf("hello"), Encoding.UTF8.GetString(cms.ContentInfo.Content));
            Assert.Equal(Installed(SignerFixture.User).Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }

        [Fact]
        public void VerifyMsgHashChecksTheSignatureAndTheMessage()
        {
            Signer signer = new Signer();
            string signed = signer.SignMsgHash2("approve order 1001", SignerFixture.User);
            string orig;

            Assert.True(signer.VerifyMsgHash(signed, out orig));
            // On success, orig starts with the digest and then names the signer.
            Assert.StartsWith("MsgHashCode=" + HashOf("approve order 1001") + ",SubjectName=", orig);
            Assert.Contains("CN=" + SignerFixture.User, orig);
            Assert.StartsWith("SubjectName=", signer.VerifyMsgHashStr(signed, "approve order 1001"));
            // A different message gives "Error", which differs from the "False" given for a broken
            // signature below.
            Assert.Equal("Error", signer.VerifyMsgHashStr(signed, "approve order 1002"));

            // Changes one character of the signed content, so the signature no longer matches it.
            byte[] bytes = Convert.FromBase64String(signed);
            byte[] content = Encoding.UTF8.GetBytes(HashOf("approve order 1001"));
            // Finds the first offset where the attached digest text appears inside the encoded
            // CMS.
            int at = Enumerable.Range(0, bytes.Length - content.Length).First(i => bytes.Skip(i).Take(content.Length).SequenceEqual(content));
            // Swaps the last character of that text between '1' and '2', so the byte always
            // changes and stays a base64 character.
            bytes[at + content.Length - 1] = (byte)(bytes[at + content.Length - 1] == '1' ? '2' : '1');
            string tampered = Convert.ToBase64String(bytes);
            Assert.False(signer.VerifyMsgHash(tampered, out orig));
            // A failed check leaves orig null.
            Assert.Null(orig);
            Assert.Equal("False", signer.VerifyMsgHashStr(tampered, "approve order 1001"));

            // Without the Dalbero CA among the trusted roots, the signer's certificate is not trusted.
            X509Store roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            X509Certificate2 ca = roots.Certificates.Find(X509FindType.FindBySubjectName, "Dalbero CA", false)[0];
            roots.Remove(ca);
            try
            {
                // Without the trusted root, VerifyMsgHash fails even though the signature itself
                // is intact, so it also checks the chain.
                Assert.False(signer.VerifyMsgHash(signed, out orig));
            }
            finally
            {
                // The root is put back even when the assert fails, so later tests still trust the
                // signer.
                roots.Add(ca);
                roots.Close();
            }
        }

        [Fact]
        public void GetUserCertsInfoListsTheDalberoCertificates()
        {
            X509Certificate2 cert = Installed(SignerFixture.User);

            string json = new Signer().GetUserCertsInfo();
            Assert.StartsWith("[{", json);
            Assert.Contains("\"CN\":\"" + SignerFixture.User + "\"", json);
            // The email is listed upper-cased.
            Assert.Contains("\"Email\":\"XIAOMING.WANG@DALBERO.EXAMPLE\"", json);
            Assert.Contains("\"SN\":\"" + cert.SerialNumber + "\"", json);
            // ValidDays counts whole days from today to NotAfter: 10.6 days ahead gives 10.
            Assert.Contains("\"ValidDays\":" + cert.NotAfter.Subtract(DateTime.Today).Days, json);

            SignerFixture.ClearStore();
            // With no certificates left, the list is the empty JSON array.
            Assert.Equal("[]", new Signer().GetUserCertsInfo());
        }

        [Fact]
        public void InstallCertsInfoInstallsTheCasCertificateForAKnownUser()
        {
            Signer signer = new Signer();

            // A mail or real name that doesn't belong to the user is refused with one message, and
            // an unknown user with another; no certificate is installed in either case.
            Assert.Equal("mail or realname is invalid", signer.InstallCertsInfo(OtherUser, "someone@dalbero.example", OtherName));
            Assert.Equal("mail or realname is invalid", signer.InstallCertsInfo(OtherUser, OtherMail, "王小明"));
            Assert.Equal("CA is not exists", signer.InstallCertsInfo("F0000000", OtherMail, OtherName));
            Assert.DoesNotContain(SignerFixture.StoreCertificates(), c => c.Subject.Contains("CN=" + OtherUser));

            // The mail check ignores case, since the upper-cased mail is accepted.
            Assert.Equal("OK", signer.InstallCertsInfo(OtherUser, OtherMail.ToUpper(), OtherName));
            X509Certificate2 cert = Installed(OtherUser);
            // With forIssuer true, GetNameInfo reads the issuer, so the certificate was issued by
            // Dalbero CA.
            Assert.Equal("Dalbero CA", cert.GetNameInfo(X509NameType.SimpleName, true));
            Assert.Equal(OtherMail, cert.GetNameInfo(X509NameType.EmailName, false), ignoreCase: true);
            Assert.Contains("\"CN\":\"" + OtherUser + "\"", signer.GetUserCertsInfo());
        }

        [Fact]
        public void UpdateCertificateReplacesTheCertificateWithANewOne()
        {
            Signer signer = new Signer();
            Assert.True(signer.installCert(OtherUser, "pw1"));
            string old = Installed(OtherUser).SerialNumber;

            // An unknown serial number is reported in the message.
            Assert.Equal("IE not find Certificate SN:0123", signer.UpdateCertificate("0123"));
            Assert.Equal("OK", signer.UpdateCertificate(old));
            // Renewal leaves exactly one certificate for the user, with a new serial number.
            Assert.NotEqual(old, Installed(OtherUser).SerialNumber);

            // Under Mono the installed certificate has no private key, so none can be selected.
            SignerFixture.ClearStore();
            Assert.True(signer.installCert(OtherUser, "pw1"));
            // The failure is reported as its certificate state code.
            Assert.Equal("CertState:7", signer.UpdateSelectedCert());
            // Restores the fixture user's certificate with its key, so that one can be selected
            // and renewed.
            fixture.ResetStore();
            string signing = Installed(SignerFixture.User).SerialNumber;
            Assert.Equal("OK", signer.UpdateSelectedCert());
            Assert.NotEqual(signing, Installed(SignerFixture.User).SerialNumber);
        }

        [Fact]
        public void InstallCertDownloadsTheUsersCertificate()
        {
            Signer signer = new Signer();

            // An unknown user gives false, and a known one gets a certificate carrying its mail.
            Assert.False(signer.installCert("F0000000", "pw1"));
            Assert.True(signer.installCert(OtherUser, "pw1"));
            Assert.Equal(OtherMail, Installed(OtherUser).GetNameInfo(X509NameType.EmailName, false));
        }
    }
}
