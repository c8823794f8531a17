// Stand-in for the eSign server (not the real one): hands out the digests of the documents in
// documents/ and records the signatures that verify against them in data/.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.ServiceModel;

namespace Stubs
{
    [ServiceContract(Namespace = "http://tempuri.org/")]
    public class ESignWSE
    {
        static string Records => Path.Combine(Store.Data, "signatures.tsv");

        [OperationContract(Action = "http://tempuri.org/GetHash")]
        public string GetHash(string fileIds, string fields)
        {
            return string.Join(",", (fileIds ?? "").Split(',').Select(id => Digest(id) is byte[] d ? Convert.ToBase64String(d) : ""));
        }

        [OperationContract(Action = "http://tempuri.org/SetSignedMsg")]
        public string SetSignedMsg(string fileIds, string fields, string signedMsgs, string timeStamp)
        {
            string[] ids = (fileIds ?? "").Split(',');
            string[] fieldArray = (fields ?? "").Split(',');
            string[] signatures = (signedMsgs ?? "").Split(',');
            var stamps = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                stamps[i] = Record(ids[i], i < fieldArray.Length ? fieldArray[i] : "", i < signatures.Length ? signatures[i] : "", timeStamp);
            }
            return string.Join(",", stamps);
        }

        [OperationContract(Action = "http://tempuri.org/UpdateApprovedData")]
        public bool UpdateApprovedData(string fileID, string serverID, string caseNo)
        {
            lock (Store.Lock)
            {
                if (!File.Exists(Records)) return false;
                bool found = false;
                var lines = File.ReadAllLines(Records).Select(line =>
                {
                    string[] r = line.Split('\t');
                    if (!string.Equals(r[0], fileID, StringComparison.OrdinalIgnoreCase) && r[2] != fileID) return line;
                    found = true;
                    return string.Join("\t", r[0], r[1], r[2], Clean(serverID), Clean(caseNo));
                }).ToList();
                File.WriteAllLines(Records, lines);
                return found;
            }
        }

        static byte[] Digest(string fileId)
        {
            if (!Guid.TryParse(fileId, out Guid id)) return null;
            string path = Path.Combine(Store.Documents, id + ".pdf");
            return File.Exists(path) ? SHA256.HashData(File.ReadAllBytes(path)) : null;
        }

        /// <summary>Records a signature that verifies over the document's digest; answers its stamp, or "".</summary>
        static string Record(string fileId, string field, string signature, string timeStamp)
        {
            byte[] digest = Digest(fileId);
            if (digest == null || string.IsNullOrEmpty(signature)) return "";
            var cms = new SignedCms();
            try
            {
                cms.Decode(Convert.FromBase64String(signature));
                cms.CheckSignature(true);
            }
            catch (Exception e) when (e is CryptographicException || e is FormatException)
            {
                return "";
            }
            if (!cms.ContentInfo.Content.AsSpan().SequenceEqual(digest)) return "";
            string stamp = string.IsNullOrEmpty(timeStamp) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") : timeStamp;
            lock (Store.Lock)
            {
                string id = Guid.Parse(fileId).ToString();
                File.WriteAllText(Path.Combine(Store.Data, id + ".p7s"), signature);
                File.AppendAllLines(Records, new[] { string.Join("\t", id, Clean(field), Clean(stamp), "", "") });
            }
            return stamp;
        }

        static string Clean(string value) => (value ?? "").Replace('\t', ' ').Replace('\n', ' ');
    }
}
