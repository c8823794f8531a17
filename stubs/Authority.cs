// Stand-in for the CA server's user service (not the real one): answers the users of users.xml as
// DataSet XML, and the owner of a certificate that DalberoCA_WSE_inner issued.
using System.Data;
using System.ServiceModel;
using System.Xml;

namespace Stubs
{
    [ServiceContract(Namespace = "http://tempuri.org/")]
    public class Authority
    {
        [OperationContract(Action = "http://tempuri.org/GetUserInfoByUserName")]
        public XmlNode GetUserInfoByUserName(string userName)
        {
            return Rows(r => Same(r["username"], userName));
        }

        [OperationContract(Action = "http://tempuri.org/GetUserInfoByNameAndSerialnumber")]
        public XmlNode GetUserInfoByNameAndSerialnumber(string userName, string serialNumber)
        {
            string owner = DalberoCA_WSE_inner.OwnerOf(serialNumber);
            return Rows(r => owner != null && Same(owner, userName) && Same(r["username"], owner));
        }

        internal static DataTable Users()
        {
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(Store.Root, "users.xml"));
            return ds.Tables[0];
        }

        internal static bool Same(object a, string b) => string.Equals(a as string, b?.Trim(), StringComparison.OrdinalIgnoreCase);

        static XmlNode Rows(Func<DataRow, bool> match)
        {
            DataTable users = Users();
            DataTable table = users.Clone();
            foreach (DataRow row in users.Rows.Cast<DataRow>().Where(match)) table.ImportRow(row);
            var ds = new DataSet();
            ds.Tables.Add(table);
            var doc = new XmlDocument();
            doc.LoadXml(ds.GetXml());
            return doc.DocumentElement;
        }
    }
}
