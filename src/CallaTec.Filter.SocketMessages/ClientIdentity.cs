/*
 * Holds a client's identifying details (MasaNo plus name, IP, MAC and version strings) and
 * serializes them by key. The constructor reads the keys in a different order than GetObjectData
 * writes them. This works because SerializationInfo looks entries up by name.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.SocketMessages
{
    [Serializable]
    public class ClientIdentity : ISerializable
    {
        public int MasaNo { get; set; }
        public string ClientName { get; set; }
        public string IPAddress { get; set; }
        public string MacAddress { get; set; }
        public string Version { get; set; }

        #region ISerializable Members
        public ClientIdentity()
        {

        }

        public ClientIdentity(SerializationInfo info, StreamingContext context)
        {

            // MasaNo is read with GetInt32, so the stored value must convert to an int. A missing
            // key throws SerializationException.
            MasaNo = info.GetInt32("MasaNo");
            Version = info.GetString("Version");
            IPAddress = info.GetString("IPAddress");
            MacAddress = info.GetString("MacAddress");
            ClientName = info.GetString("ClientName");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("MasaNo", MasaNo);
            info.AddValue("Version", Version);
            info.AddValue("IPAddress", IPAddress);
            info.AddValue("MacAddress", MacAddress);
            info.AddValue("ClientName", ClientName);
        }
        #endregion
    }
}
