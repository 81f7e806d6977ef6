/*
 * Holds a device's type, name, socket Guid and connection flag, with no data contract attributes,
 * so it is not marked for data contract serialization.
 */
using System;

namespace CallaTec.Commons
{
    public class PortableDevice
    {
        public PortableDeviceTypes DeviceType { get; set; }

        public string Name { get; set; }

        public Guid SocketGuid { get; set; }
        public bool Connected { get; set; }
    }
}
