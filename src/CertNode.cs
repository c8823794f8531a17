/*
 * Holds one user certificate's details and turns a list of them into JSON array text, such as
 * [{"CN":...,"Email":...}], or [] for an empty list. Without data-contract attributes,
 * DataContractJsonSerializer names each key after its public property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Com.Dalbero.Ca.Esign
{
    /// <summary>
    /// 用戶證書信息
    /// </summary>
    public class CertNode
    {
        public string CN { get; set; }
        public string Email { get; set; }
        public string expireDate { get; set; }
        public string SN { get; set; }
        public string NotBefore { get; set; }
        public string UserNumber { get; set; }
        public int ValidDays { get; set; }
    }

    /// <summary>
    /// JSON序列化
    /// </summary>
    public class JsonHelper<T>
    {
        /// <summary>
        /// 將列表序列化為JSON數組
        /// </summary>
        public static string GetTTListJson(List<T> list)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(List<T>));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.WriteObject(ms, list);
                // The serializer writes UTF-8, so the buffer is decoded as UTF-8.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
