/*
 * Carries a versioned byte payload between processes via ISerializable, storing the array under
 * its property name and the version as a 64-bit value.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class BulkUpdate : ISerializable
    { 
        public byte[] FilterUpdateWebSites { get; set; }

        public long Version { get; set; }

        public BulkUpdate(SerializationInfo info, StreamingContext context)
        { 
            // A null array written by GetObjectData comes back here as null.
            FilterUpdateWebSites = (byte[])info.GetValue("FilterUpdateWebSites", typeof(byte[]));
            Version = info.GetInt64("Version");  
        }
         
        public BulkUpdate()
        {

        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("FilterUpdateWebSites", FilterUpdateWebSites);
            info.AddValue("Version", Version);
        }
    }
}
