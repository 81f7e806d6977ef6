using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using nfapinet;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// Conversions of the driver's 28-byte sockaddr buffers: the family (2 or 23) in the first two
    /// bytes, the port in network order at 2, then the IPv4 address at 4 or the IPv6 address at 8
    /// followed by its scope id.
    /// </summary>
    static class NFUtil
    {
        public static IPAddress convertAddress(byte[] sockAddr)
        {
            if (BitConverter.ToUInt16(sockAddr, 0) == (ushort)AddressFamily.InterNetworkV6)
            {
                var address = new byte[16];
                Array.Copy(sockAddr, 8, address, 0, 16);
                return new IPAddress(address, BitConverter.ToUInt32(sockAddr, 24));
            }
            var address4 = new byte[4];
            Array.Copy(sockAddr, 4, address4, 0, 4);
            return new IPAddress(address4);
        }

        public static string addressToString(IPAddress address)
        {
            return address.ToString();
        }

        public static IPEndPoint ipendPoint(byte[] sockAddr)
        {
            return new IPEndPoint(convertAddress(sockAddr), sockAddr[2] << 8 | sockAddr[3]);
        }

        public static IPEndPoint ipendPoint(IntPtr sockAddr)
        {
            var bytes = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
            Marshal.Copy(sockAddr, bytes, 0, NFAPI.NF_MAX_ADDRESS_LENGTH);
            return ipendPoint(bytes);
        }

        public static byte[] IpAddressToByteArray(string address)
        {
            return IPAddress.Parse(address).GetAddressBytes();
        }

        /// <summary>
        /// The mask of a prefix, e.g. "fe80::/10" gives ff:c0 and then zeros.
        /// </summary>
        public static byte[] IPSubnetBytes(string cidr)
        {
            var parts = cidr.Split('/');
            var mask = new byte[IPAddress.Parse(parts[0]).GetAddressBytes().Length];
            var bits = int.Parse(parts[1]);
            for (int i = 0; i < mask.Length && bits > 0; i++, bits -= 8)
            {
                mask[i] = (byte)(0xFF << (8 - Math.Min(bits, 8)));
            }
            return mask;
        }

        public static byte[] createAddressBytes(string address, int port, AddressFamily family)
        {
            var ip = IPAddress.Parse(address);
            var bytes = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
            BitConverter.GetBytes((ushort)family).CopyTo(bytes, 0);
            bytes[2] = (byte)(port >> 8);
            bytes[3] = (byte)port;
            ip.GetAddressBytes().CopyTo(bytes, family == AddressFamily.InterNetworkV6 ? 8 : 4);
            return bytes;
        }
    }
}
