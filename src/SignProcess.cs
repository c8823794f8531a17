/*
 * Signs the documents of one record against the eSign server and reports each step through events.
 * ReadCertificate must run first to set the certificate. Sign then fetches a comma list of base64
 * digests for FileId and Field, CMS-signs each non-empty digest, and sends back the comma-joined
 * signatures; the server's stamps become the final message. Each step start raises SignProgress,
 * and the end, successful or not, raises SaveLog and then SignStepChanged with HasCompleted true.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using eSignXEngine;

namespace Com.Dalbero.Ca.Esign
{
    /// <summary>
    /// 簽核步驟，順序即進度順序
    /// </summary>
    public enum SignStep
    {
        Initializing,
        FindedCertificate,
        GetHash,
        SignMsg,
        SetSignedMsg,
        Completed,
        Failed
    }

    /// <summary>
    /// 簽核進度
    /// </summary>
    public class SignProgressEventArgs : EventArgs
    {
        /// <summary>
        /// On failure SignStep is Failed while CurrentStep keeps the step that threw: an error
        /// while setting signed messages gives Failed and SetSignedMsg. Otherwise the two are
        /// equal.
        /// </summary>
        public SignStep SignStep { get; set; }
        /// <summary>
        /// 正在進行的步驟(失敗時為失敗的步驟)
        /// </summary>
        public SignStep CurrentStep { get; set; }
        public int RecordIndex { get; set; }
        public string Message { get; set; }
        public bool HasCompleted { get; set; }
    }

    /// <summary>
    /// 簽核一行文件：取Hash、簽章、回傳簽章結果
    /// </summary>
    public class SignProcess
    {
        public delegate void SignProcessEventHandler(object sender, SignProgressEventArgs e);

        /// <summary>
        /// 一行結束時觸發(HasCompleted為true)
        /// </summary>
        public event SignProcessEventHandler SignStepChanged;
        /// <summary>
        /// 每個步驟開始時觸發
        /// </summary>
        public event SignProcessEventHandler SignProgress;
        /// <summary>
        /// 一行結束時先觸發，用於保存日志
        /// </summary>
        public event SignProcessEventHandler SaveLog;

        private X509Certificate2 _Certificate;

        public string SelectAddress { get; set; }
        public string SelectRunLog { get; set; }
        public string TimeStamp { get; set; }
        public string FileId { get; set; }
        public string Field { get; set; }
        public int RecordIndex { get; set; }
        /// <summary>
        /// Copied from the Certificate helper by ReadCertificate, so callers can check the
        /// certificate's state and days left.
        /// </summary>
        public string SignCertState { get; set; }
        public int CerDays { get; set; }

        public void ReadCertificate(string certName)
        {
            ReadCertificate(certName, null);
        }

        public void ReadCertificate(string certName, string certFilter)
        {
            _Certificate = Certificate.GetCertificate(certName, "", certFilter);
            SignCertState = Certificate.CertState;
            CerDays = Certificate.CerDays;
        }

        /// <summary>
        /// 簽核線程：簽署FileId、Field(逗號分割，順序對應)的一行文件
        /// </summary>
        public void Sign()
        {
            // Read once, so every event of this run reports the same index even if the property
            // changes meanwhile.
            int recordIndex = RecordIndex;
            SignStep step = SignStep.Initializing;
            SignProgressEventArgs result;
            try
            {
                OnSignProgress(step, step, recordIndex, "");
                step = SignStep.FindedCertificate;
                // No lookup happens here, because the certificate was read by ReadCertificate; the
                // step is only reported.
                OnSignProgress(step, step, recordIndex, "");

                step = SignStep.GetHash;
                OnSignProgress(step, step, recordIndex, "");
                ESignWSE service = new ESignWSE("http://" + SelectAddress + "/ESignWSE/esignwse.asmx");
                service.Proxy = WebRequest.DefaultWebProxy;
                string hashes = service.GetHash(FileId, Field);
                // A reply of only commas, such as ",,", counts as no document; a partly empty
                // reply goes on.
                if (string.IsNullOrEmpty(hashes) || hashes.Replace(",", "") == "")
                {
                    throw new Exception("eSign server holds no document of: " + FileId);
                }

                step = SignStep.SignMsg;
                OnSignProgress(step, step, recordIndex, "");
                string[] hashArray = hashes.Split(',');
                string[] signedMsgs = new string[hashArray.Length];
                // Empty digests stay as empty signatures so that positions still match FileId and
                // Field: digests "h1,,h3" give "s1,,s3". A non-empty digest that is not base64
                // throws and fails the run.
                for (int i = 0; i < hashArray.Length; i++)
                {
                    // With detached false, each CMS carries the digest bytes as its content next
                    // to the signature.
                    signedMsgs[i] = hashArray[i] == "" ? ""
                        : Convert.ToBase64String(Signature.SignMsg(Convert.FromBase64String(hashArray[i]), _Certificate, false));
                }

                step = SignStep.SetSignedMsg;
                OnSignProgress(step, step, recordIndex, "");
                string stamps = service.SetSignedMsg(FileId, Field, string.Join(",", signedMsgs), TimeStamp);
                // As with the digests, a reply of only commas means the server recorded nothing.
                if (string.IsNullOrEmpty(stamps) || stamps.Replace(",", "") == "")
                {
                    throw new Exception("eSign server recorded no signature of: " + FileId);
                }

                step = SignStep.Completed;
                OnSignProgress(step, step, recordIndex, stamps);
                result = NewArgs(SignStep.Completed, step, recordIndex, stamps, true);
            }
            catch (Exception ex)
            {
                // Any exception, whether from the network, the server or signing, ends the run
                // here, and its message becomes the event message.
                OnSignProgress(SignStep.Failed, step, recordIndex, ex.Message);
                result = NewArgs(SignStep.Failed, step, recordIndex, ex.Message, true);
            }
            // SaveLog comes before SignStepChanged, so the log is written before listeners learn
            // that the row has finished.
            if (SaveLog != null)
                SaveLog(this, result);
            if (SignStepChanged != null)
                SignStepChanged(this, result);
        }

        private void OnSignProgress(SignStep signStep, SignStep currentStep, int recordIndex, string message)
        {
            if (SignProgress != null)
                SignProgress(this, NewArgs(signStep, currentStep, recordIndex, message, false));
        }

        private static SignProgressEventArgs NewArgs(SignStep signStep, SignStep currentStep, int recordIndex, string message, bool hasCompleted)
        {
            SignProgressEventArgs e = new SignProgressEventArgs();
            e.SignStep = signStep;
            e.CurrentStep = currentStep;
            e.RecordIndex = recordIndex;
            e.Message = message;
            e.HasCompleted = hasCompleted;
            return e;
        }
    }
}
