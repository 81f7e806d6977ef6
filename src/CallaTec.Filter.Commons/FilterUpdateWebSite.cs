/*
 * Holds one site entry with an ID, the Tur and WebAdres strings and a SurumNo, serialized by key
 * with both numbers stored as 64-bit values.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class FilterUpdateWebSite : ISerializable
    {
        public long ID { get; set; }

        public string Tur { get; set; }

        public string WebAdres { get; set; }

        public long SurumNo { get; set; }
        public FilterUpdateWebSite()
        {

        }
        /// <summary>
        /// All four keys are required, so a missing key makes its getter throw; a string written as
        /// null reads back as null.
        /// </summary>
        public FilterUpdateWebSite(SerializationInfo info, StreamingContext context)
        {
            ID = info.GetInt64("ID");
            Tur = info.GetString("Tur");
            WebAdres = info.GetString("WebAdres");
            SurumNo = info.GetInt64("SurumNo");

        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ID", ID);
            info.AddValue("Tur", Tur);
            info.AddValue("WebAdres", WebAdres);
            info.AddValue("SurumNo", SurumNo);

        }
    }
}
