/*
 * Carries a site update reply: a list of site entries, an expired flag, a bulk flag with a byte
 * payload, and the start and end version numbers of the range. All six values are serialized by
 * name and are required on read, so a missing key throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class SiteUpdates : ISerializable
    {
        public bool Expired { get; set; }

        public List<FilterUpdateWebSite> Updates { get; set; }
        public SiteUpdates()
        {

        }
        public SiteUpdates(SerializationInfo info, StreamingContext context)
        {
            Updates = (List<FilterUpdateWebSite>)info.GetValue("Updates", typeof(List<FilterUpdateWebSite>));
            // GetValue with typeof(bool) returns a boxed bool, which the cast unboxes; this reads
            // the same stored value that GetBoolean would.
            Expired = (bool)info.GetValue("Expired", typeof(bool));

            StartVersion = info.GetInt64("StartVersion");
            BulkUpdate = info.GetBoolean("BulkUpdate");
            EndVersion = info.GetInt64("EndVersion");
            BulkBytes = (byte[])info.GetValue("BulkBytes", typeof(byte[]));
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Updates", Updates);
            info.AddValue("Expired", Expired);

            info.AddValue("BulkUpdate", BulkUpdate);
            info.AddValue("StartVersion", StartVersion);
            info.AddValue("EndVersion", EndVersion);
            info.AddValue("BulkBytes", BulkBytes);

        }

        public bool BulkUpdate { get; set; } 

        public long EndVersion { get; set; }

        public long StartVersion { get; set; }

        public byte[] BulkBytes { get; set; }
    }
}
