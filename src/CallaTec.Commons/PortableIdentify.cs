/*
 * A data contract with a device's name and type, the PortableDevice fields without the socket or
 * connection state.
 */
using System.Runtime.Serialization;

namespace CallaTec.Commons
{
    [DataContract]
    public class PortableIdentify
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public PortableDeviceTypes DeviceType { get; set; }
    }
}
