/*
 * Records one network connection as seen from a process: its name and ID, the local, source and
 * destination addresses, both ports, a MAC, a direction byte and a URL. Values are serialized by
 * key, so the read and write orders may differ freely. Only Url may be absent on read.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class IPLog : ISerializable
    {
        public string ProcessName { get; set; }
       
        public string LocalIP { get; set; }
      
        public string SourceIP { get; set; }
         
        public string DestionationIP { get; set; }

        public int SourcePort { get; set; }
        public int DestinationPort { get; set; }

        public string Mac { get; set; }

        public long ProcessID { get; set; }

        public byte Direction { get; set; }

        public string Url { get; set; }

        public IPLog()
        {

        }
        /// <summary>
        /// Every key except Url must be present, or the matching getter throws.
        /// </summary>
        public IPLog(SerializationInfo info, StreamingContext context)
        {
            LocalIP = info.GetString("LocalIP");
            SourceIP = info.GetString("SourceIP");
            DestionationIP = info.GetString("DestionationIP");
            Mac = info.GetString("Mac");
            ProcessName = info.GetString("ProcessName");
            SourcePort = info.GetInt32("SourcePort");
            DestinationPort = info.GetInt32("DestinationPort");
            ProcessID = info.GetInt64("ProcessID");
            Direction = info.GetByte("Direction");
            // Data written without a Url key reads back with an empty string instead of failing.
            // Only a missing key lands in the catch: a Url written as null reads back as null, not
            // as an empty string.
            try
            {
                Url = info.GetString("Url");
            }
            catch
            {
                Url = "";
            }
             
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ProcessName", ProcessName);
            info.AddValue("LocalIP", LocalIP);
            info.AddValue("SourceIP", SourceIP);
            info.AddValue("DestinationPort", DestinationPort);
            info.AddValue("DestionationIP", DestionationIP);
            info.AddValue("SourcePort", SourcePort);
            info.AddValue("Mac", Mac);
            info.AddValue("ProcessID", ProcessID);
            info.AddValue("Direction", Direction);
            info.AddValue("Url", Url);

        }



    }
}
