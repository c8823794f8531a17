/*
 * Prepares shared state for the Signer test collection. A user certificate is issued through the
 * CA web service client and saved as a PFX under HOME. The CA certificate and revocation list are
 * downloaded and added to the Trust store with certmgr. Helpers manage the CurrentUser My store
 * and close forms during a blocking call. xUnit builds one SignerFixture for all classes in the
 * collection, and parallelization is switched off for the assembly, so tests sharing the store and
 * open forms run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Com.Dalbero.Ca.CA_WSE_inner;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfSigner.Tests
{
    /// <summary>
    /// A signing certificate for User (in the tests' own HOME, test.runsettings), issued
    /// by the CA stand-in through the project's proxy and imported with certmgr; the CA's
    /// certificate and revocation list, which the stand-in publishes, are trusted.
    /// </summary>
    public class SignerFixture
    {
        public const string User = "F1234567";
        public const string Password = "secret1";
        public readonly string Pfx;

        public SignerFixture()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            Directory.CreateDirectory(home);
            // The service answers the certificate base64-encoded; it is decoded and written as the
            // .pfx that ResetStore later imports.
            string cert = new DalberoCA_WSE_inner("ca-int.example").getUserCert("TW", User, "Taipei", "Dalbero", "IT",
                "xiaoming.wang@dalbero.example", "王小明", User, "1", "1", Password);
            Pfx = Path.Combine(home, User + ".pfx");
            File.WriteAllBytes(Pfx, Convert.FromBase64String(cert));

            string trust = Path.Combine(home, ".config", ".mono", "certs", "Trust");
            // Deleting the Mono Trust directory drops certificates and revocation lists left by
            // earlier runs before the fresh ones are added.
            if (Directory.Exists(trust)) Directory.Delete(trust, true);
            using (WebClient web = new WebClient())
            {
                web.DownloadFile("http://ca-int.example/CertEnroll/DalberoCA.cer", Path.Combine(home, "DalberoCA.cer"));
                web.DownloadFile("http://ca-int.example/CertEnroll/DalberoCA.crl", Path.Combine(home, "DalberoCA.crl"));
            }
            Certmgr("-add -c Trust " + Path.Combine(home, "DalberoCA.cer"));
            Certmgr("-add -crl Trust " + Path.Combine(home, "DalberoCA.crl"));
        }

        static void Certmgr(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("certmgr", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process p = Process.Start(start))
            {
                // Reading all redirected output before WaitForExit keeps certmgr from stalling on
                // a full output pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        public static X509Certificate2[] StoreCertificates()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2[] certs = store.Certificates.Cast<X509Certificate2>().ToArray();
            store.Close();
            return certs;
        }

        public static void ClearStore()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Copying to an array first lets Remove run without changing the collection being
            // enumerated.
            foreach (X509Certificate2 c in store.Certificates.Cast<X509Certificate2>().ToArray()) store.Remove(c);
            store.Close();
        }

        /// <summary>Leaves the signing certificate, with its key, alone in the store.</summary>
        public void ResetStore()
        {
            ClearStore();
            // The -p option supplies the PFX password so the private key is imported along with
            // the certificate; the assert confirms a certificate with a key is present.
            Certmgr("-add -c -p " + Password + " My " + Pfx);
            Assert.Contains(StoreCertificates(), c => c.HasPrivateKey);
        }

        /// <summary>
        /// Runs action on this thread while a timer closes each form it opens that match
        /// selects (message boxes by default); answers the forms' captions.
        /// </summary>
        public static List<string> ClosingForms(Action action, Func<Form, bool> selects = null)
        {
            // By default this matches forms whose type name contains MessageBox.
            selects = selects ?? (f => f.GetType().Name.Contains("MessageBox"));
            List<string> captions = new List<string>();
            using (Timer timer = new Timer())
            {
                // A Windows Forms timer ticks on this thread, so ticks run only while action pumps
                // messages, for example inside a modal dialog's loop.
                timer.Interval = 200;
                timer.Tick += (s, e) =>
                {
                    // ToList snapshots OpenForms before any Close, since closing a form removes it
                    // from that collection.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(selects).ToList())
                    {
                        captions.Add(f.Text);
                        f.Close();
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }
    }

    [CollectionDefinition("Signer")]
    public class SignerCollection : ICollectionFixture<SignerFixture>
    {
    }
}
