namespace CallaTec.Filter.Utilities
{
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;
    using System.Text;

    public static class Extensions
    {
        /// <summary>
        /// BinaryFormatter bytes of the object's runtime type: the socket payload format, read
        /// back by DeSerialize.
        /// </summary>
        public static byte[] Serialize<T>(this T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        public static T DeSerialize<T>(this byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return (T)new BinaryFormatter().Deserialize(ms);
            }
        }

        /// <summary>
        /// Lower-case hex MD5 of the UTF-8 text. Server and client both hash passwords with it
        /// and compare the results.
        /// </summary>
        public static string ToMD5(this string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
