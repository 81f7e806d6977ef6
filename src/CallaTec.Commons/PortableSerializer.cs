/*
 * Round-trips objects through XML bytes with DataContractSerializer: Serialize writes to an
 * in-memory stream and returns its bytes, which DeSerialize reads back.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace CallaTec.Commons
{
    public static class PortableSerializer
    {
        public static byte[] Serialize<T>(this T obj)
        {
            DataContractSerializer xs = new DataContractSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            xs.WriteObject(ms, obj);
            ms.Position = 0;
            return ms.ToArray();
        }

        /// <summary>
        /// T must match the type used to serialize, since the serializer is built for typeof(T).
        /// </summary>
        public static T DeSerialize<T>(this byte[] data)
        {
            MemoryStream memoryStream = new MemoryStream(data);
            memoryStream.Position = 0;
            XmlReader xmlReader = XmlReader.Create(memoryStream);
            return (T)new DataContractSerializer(typeof(T)).ReadObject(xmlReader);
        }

    }
}
