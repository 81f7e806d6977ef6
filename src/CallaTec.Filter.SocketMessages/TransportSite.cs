/*
 * Pairs a site address with an allowed flag and serializes both under the keys Address and
 * Allowed. GetObjectData and the deserializing constructor must keep these keys in step.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.SocketMessages
{
    [Serializable]
    public class TransportSite : ISerializable
    {
        public string Address { get; set; }
        public bool Allowed { get; set; }

        #region ISerializable Members
        public TransportSite()
        {

        }

        public TransportSite(SerializationInfo info, StreamingContext context)
        {
            Address = info.GetString("Address");
            // A missing Allowed key throws SerializationException rather than defaulting to false.
            Allowed = info.GetBoolean("Allowed");
        }


        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Address", Address);
            info.AddValue("Allowed", Allowed);

        }
        #endregion
    }
}
