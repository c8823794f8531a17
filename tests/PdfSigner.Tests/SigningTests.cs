/*
 * Exercises the signer's signing entry points against documents held by the eSign service, along
 * with SignProcess events and a private SignerForm method. Each test first calls ResetStore, so it
 * starts with only the fixture's certificate in the store. Results are read back from
 * semicolon-terminated lists: SignedList entries are id,field,stamp, while SignErrorList entries
 * leave out the stamp. Tests that expect dialogs run the call through ClosingForms and compare the
 * captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Com.Dalbero.Ca.Esign;
using Xunit;
using Signer = Com.Dalbero.Ca.Esign.PdfSigner.PdfSigner;

namespace PdfSigner.Tests
{
    [Collection("Signer")]
    public class SigningTests
    {
        // Documents that the eSign stand-in holds (stubs/documents), and one that it does not.
        const string D1 = "3fde5e70-8205-424e-9ab7-c5443025b746";
        const string D2 = "a7fe6f5e-d0c2-4011-948a-1cb536b874fd";
        const string D3 = "d9632e89-7cd2-406d-9630-9e77b3ca8605";
        const string Unknown = "0b5e6a3c-1d2f-4e5a-8b7c-9d0e1f2a3b4c";
        const string User = SignerFixture.User;

        /// <summary>
        /// xUnit constructs a new instance for each test, so the store is reset before every test.
        /// </summary>
        public SigningTests(SignerFixture fixture)
        {
            fixture.ResetStore();
        }

        static string[] Entries(string list)
        {
            // TrimEnd drops the final ';' so Split yields no empty trailing entry; "a,b,c;d,e,f;"
            // gives two entries.
            return list.TrimEnd(';').Split(';');
        }

        static string StampOf(string entry)
        {
            // The stamp is everything after the last comma, so an entry like "id,f," gives an
            // empty stamp.
            return entry.Substring(entry.LastIndexOf(',') + 1);
        }

        [Fact]
        public void SignByNameSignsTheDocumentOnTheServer()
        {
            // Three runs with fresh signers check that signing the same document again succeeds
            // each time.
            for (int run = 0; run < 3; run++)
            {
                Signer signer = new Signer();
                Assert.Equal("true", signer.SignByName(D1, "hidden1", User));

                string entry = Assert.Single(Entries(signer.SignedList));
                Assert.StartsWith(D1 + ",hidden1,", entry);
                Assert.NotEqual("", StampOf(entry));
                Assert.Equal(signer.SignedList, signer.SignSuccessfulList);
                // The stamp read from SignedList is the key passed to UpdateApprovedData.
                Assert.True(signer.UpdateApprovedData(StampOf(entry), "S1", "C1"));
            }
        }

        [Fact]
        public void SignByName2SplitsTheRowsStampsPerDocument()
        {
            Signer signer = new Signer();
            // Ids and fields pair by position; one unknown id makes the overall answer "false"
            // while the other ids are still signed.
            Assert.Equal("false", signer.SignByName2(D1 + "," + Unknown + "," + D3, "f1,f2,f3", User, "Dalbero CA"));

            string[] signed = Entries(signer.SignedList);
            Assert.Equal(3, signed.Length);
            Assert.StartsWith(D1 + ",f1,", signed[0]);
            // A failed row keeps its place in SignedList with an empty stamp, so entries line up
            // with the input ids.
            Assert.Equal(Unknown + ",f2,", signed[1]);
            Assert.StartsWith(D3 + ",f3,", signed[2]);
            Assert.NotEqual("", StampOf(signed[0]));
            Assert.NotEqual("", StampOf(signed[2]));
            Assert.Equal(Unknown + ",f2;", signer.SignErrorList);
            Assert.Equal(signed[0] + ";" + signed[2] + ";", signer.SignSuccessfulList);
        }

        [Fact]
        public void SignByName2StopsOnAMistake()
        {
            Signer signer = new Signer();
            string result = null;
            // A malformed id raises two message boxes, and their captions are checked in order.
            var captions = SignerFixture.ClosingForms(() => result = signer.SignByName2("not-a-guid", "hidden1", User, "Dalbero CA"));
            Assert.Equal("false", result);
            Assert.Equal(new[] { "eSignX簽核引擎友情提醒--調用eSignX參數錯誤", "eSignX簽核引擎友情提醒--輸入參數錯誤" }, captions);

            // An unknown user gives an empty answer rather than "false".
            captions = SignerFixture.ClosingForms(() => result = signer.SignByName2(D1, "hidden1", "NOBODY", "Dalbero CA"));
            Assert.Equal("", result);
            Assert.Equal(new[] { "eSignX簽核引擎友情提醒--" }, captions);

            // An unknown document raises no dialog here; its id shows up in LastErrorMsg instead.
            Assert.Equal("false", signer.SignByName2(Unknown, "hidden1", User, "Dalbero CA"));
            Assert.Equal(Unknown + ",hidden1;", signer.SignErrorList);
            Assert.Equal(Unknown + ",hidden1,;", signer.SignedList);
            Assert.Contains(Unknown, signer.LastErrorMsg);
        }

        [Fact]
        public void MoreThan50IdsAreSignedRowAfterRow()
        {
            List<string> ids = new List<string> { D1 };
            // One known id, then 49 random ids, then another known id makes 51 ids; the 49 random
            // ones fail, and entries 0 and 50 carry stamps.
            ids.AddRange(Enumerable.Range(0, 49).Select(i => Guid.NewGuid().ToString()));
            ids.Add(D2);
            string fields = string.Join(",", ids.Select((id, i) => "f" + i));

            Signer signer = new Signer();
            Assert.Equal("false", signer.SignByName2(string.Join(",", ids), fields, User, "Dalbero CA"));

            string[] signed = Entries(signer.SignedList);
            // Stripping the stamp from each entry shows that the input order is kept across all 51
            // rows.
            Assert.Equal(ids.Select((id, i) => id + ",f" + i), signed.Select(e => e.Substring(0, e.LastIndexOf(','))));
            Assert.NotEqual("", StampOf(signed[0]));
            Assert.NotEqual("", StampOf(signed[50]));
            Assert.Equal(49, Entries(signer.SignErrorList).Length);
        }

        [Fact]
        public void SignByName3AnswersTheReportedStamps()
        {
            string result = new Signer().SignByName3(D1 + "," + Unknown + "," + D2, "f1,f2,f3", User, "Dalbero CA", "S1,S2,S3", "C1,C2,C3");

            // The answer holds one comma-separated stamp for each input id, empty where signing
            // failed.
            string[] stamps = result.Split(',');
            Assert.Equal(3, stamps.Length);
            Assert.NotEqual("", stamps[0]);
            Assert.Equal("", stamps[1]);
            Assert.NotEqual("", stamps[2]);
        }

        [Fact]
        public void SignByName4SignsWithTheWindowHidden()
        {
            Signer signer = new Signer();
            string result = null;
            // A non-GUID id gives "ID Error" and exactly one dialog.
            var captions = SignerFixture.ClosingForms(() => result = signer.SignByName4("123", "hidden1", User, "Dalbero CA"));
            Assert.Equal("ID Error", result);
            Assert.Single(captions);

            // The call can return while a SignerForm is still open; the loop pumps messages for up
            // to 60 seconds until it closes, and only then are SignResult and SignedList read.
            Assert.Equal("true", signer.SignByName4(D3, "hidden1", User, "Dalbero CA"));
            DateTime until = DateTime.Now.AddSeconds(60);
            while (Application.OpenForms.OfType<SignerForm>().Any() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal("true", signer.SignResult);
            Assert.StartsWith(D3 + ",hidden1,", signer.SignedList);
        }

        [Fact]
        public void SignWithTimeStampRecordsTheGivenTime()
        {
            Signer signer = new Signer();
            // The given time string appears unchanged as the entry's stamp.
            Assert.Equal("true", signer.SignWithTimeStamp(D2, "hidden1", User, "Dalbero CA", "2026-12-01 08:00:00"));
            Assert.Equal(D2 + ",hidden1,2026-12-01 08:00:00;", signer.SignedList);
        }

        [Fact]
        public void UpdateApprovedDataFindsOnlyARecordedSignature()
        {
            // A unique stamp keeps this lookup from matching signatures recorded by other tests.
            string stamp = "approved " + Guid.NewGuid().ToString("N");
            Signer signer = new Signer();
            signer.SignWithTimeStamp(D3, "hidden1", User, "Dalbero CA", stamp);

            Assert.True(signer.UpdateApprovedData(stamp, "S7", "C7"));
            Assert.False(signer.UpdateApprovedData("never " + stamp, "S7", "C7"));
        }

        [Fact]
        public void SignProcessReportsEachStepThenOneEndOfRow()
        {
            SignProcess process = new SignProcess();
            process.SelectAddress = "ca-int.example";
            // Reading the certificate sets SignCertState, which must be "0" before signing.
            process.ReadCertificate(User, "Dalbero CA");
            Assert.Equal("0", process.SignCertState);
            List<SignProgressEventArgs> progress = new List<SignProgressEventArgs>();
            List<string> ends = new List<string>();
            SignProgressEventArgs end = null;
            process.SignProgress += (s, e) => progress.Add(e);
            // SaveLog must fire before SignStepChanged and with the same args object, which the
            // Assert.Same in the next handler checks.
            process.SaveLog += (s, e) => { ends.Add("SaveLog"); end = e; };
            process.SignStepChanged += (s, e) => { ends.Add("SignStepChanged"); Assert.Same(end, e); };

            // Two ids are signed as one row, and RecordIndex 7 is expected back in the end-of-row
            // args.
            process.FileId = D1 + "," + Unknown;
            process.Field = "a,b";
            process.RecordIndex = 7;
            process.Sign();
            Assert.Equal(new[] { SignStep.Initializing, SignStep.FindedCertificate, SignStep.GetHash, SignStep.SignMsg, SignStep.SetSignedMsg, SignStep.Completed },
                progress.Select(e => e.SignStep).ToArray());
            Assert.Equal(new[] { "SaveLog", "SignStepChanged" }, ends);
            Assert.True(end.HasCompleted);
            Assert.Equal(SignStep.Completed, end.SignStep);
            Assert.Equal(7, end.RecordIndex);
            Assert.Matches("^[^,]+,$", end.Message);

            progress.Clear();
            ends.Clear();
            process.FileId = Unknown;
            process.Field = "a";
            process.RecordIndex = 0;
            process.Sign();
            // A lone unknown id stops after GetHash: the Failed event carries GetHash as
            // CurrentStep, the step that failed.
            Assert.Equal(new[] { SignStep.Initializing, SignStep.FindedCertificate, SignStep.GetHash, SignStep.Failed }, progress.Select(e => e.SignStep).ToArray());
            Assert.Equal(SignStep.GetHash, progress.Last().CurrentStep);
            Assert.Equal(new[] { "SaveLog", "SignStepChanged" }, ends);
            Assert.Equal(SignStep.Failed, end.SignStep);
            Assert.Equal(SignStep.GetHash, end.CurrentStep);
            Assert.Contains(Unknown, end.Message);
        }

        [Fact]
        public void CertStatesGoesOnAtOnceForAValidCertificate()
        {
            // CertStates is private, so it is called through reflection; it returns Ok for states
            // "0" and "1" and Retry for "9".
            MethodInfo certStates = typeof(SignerForm).GetMethod("CertStates", BindingFlags.NonPublic | BindingFlags.Instance);
            using (SignerForm form = new SignerForm())
            {
                Assert.Equal("Ok", certStates.Invoke(form, new object[] { "0", User }));
                Assert.Equal("Ok", certStates.Invoke(form, new object[] { "1", User }));
                Assert.Equal("Retry", certStates.Invoke(form, new object[] { "9", User }));
            }
        }
    }
}
