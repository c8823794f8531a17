/*
 * Tests the signer's window and its COM registration. One test runs the signer's Test method while
 * SignerFixture.ClosingForms closes the window it opens, and the controls are inspected before it
 * closes. The other test registers a class key under HKEY_CLASSES_ROOT, checks it, unregisters it
 * and then reads the object's IObjectSafety options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Com.Dalbero.Ca.Esign;
using Com.Dalbero.Ca.Esign.PdfSigner;
using Microsoft.Win32;
using Xunit;
using Signer = Com.Dalbero.Ca.Esign.PdfSigner.PdfSigner;

namespace PdfSigner.Tests
{
    [Collection("Signer")]
    public class ControlTests
    {
        /// <summary>
        /// Walks the control tree depth first, yielding each child before its own descendants; the
        /// parent itself is left out, so a form yields only what it contains.
        /// </summary>
        static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        [Fact]
        public void TestShowsTheSignProcessWindow()
        {
            List<Control> controls = null;
            // The selector captures the controls while the form is still open, because
            // ClosingForms closes it straight after; returning false leaves other forms open.
            var captions = SignerFixture.ClosingForms(() => new Signer().Test(), f =>
            {
                if (!(f is SignerForm)) return false;
                Assert.NotNull(f.Icon);
                controls = All(f).ToList();
                return true;
            });

            Assert.Equal(new[] { "Sign Process Window" }, captions);
            Assert.Equal(3, controls.OfType<PictureBox>().Count(p => p.Image != null));
            Assert.Contains(controls, c => c.Text == "CA Center:");
            Assert.Equal(6, controls.OfType<ListView>().Single().Columns.Count);
        }

        [Fact]
        public void RegisterClassAddsTheControlKeyAndCodeBase()
        {
            const string key = @"CLSID\{03F33902-CCCA-4644-9617-6BB5A1C57831}";
            // Creating InprocServer32 beforehand means the later OpenSubKey on it returns a key to
            // read CodeBase from.
            Registry.ClassesRoot.CreateSubKey(key + @"\InprocServer32").Close();

            Signer.RegisterClass(@"HKEY_CLASSES_ROOT\" + key);
            using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(key))
            {
                Assert.NotNull(regKey.OpenSubKey("Control"));
                Assert.Equal(typeof(Signer).Assembly.CodeBase, regKey.OpenSubKey("InprocServer32").GetValue("CodeBase"));
            }

            Signer.UnregisterClass(@"HKEY_CLASSES_ROOT\" + key);
            using (RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(key))
            {
                Assert.Null(regKey.OpenSubKey("Control"));
            }

            IObjectSafety safety = new Signer();
            int supported, enabled;
            safety.GetInterfacceSafyOptions(0, out supported, out enabled);
            safety.SetInterfaceSafetyOptions(0, 1, 1);
            // Summing the two out values means the check passes only when each reported option is
            // zero, even after SetInterfaceSafetyOptions was called with 1.
            Assert.Equal(0, supported + enabled);
        }
    }
}
