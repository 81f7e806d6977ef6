// STAND-IN for the driver's side of the traffic-filter driver SDK (no such class exists in the SDK):
// it plays the kernel driver and the protocol library by calling, as they would, the handler that
// nfapinet.NFAPI.nf_init registered and the events that pfapinet.PFAPI.pf_init registered, and it
// stands for the network by keeping what the filter posts and sends, for its caller to read.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using nfapinet;
using pfapinet;

namespace FilterDriverSdk
{
    /// <summary>
    /// An object as it left on the connection: its streams' bytes.
    /// </summary>
    public class PostedObject
    {
        public ulong Id { get; set; }
        public PF_ObjectType Type { get; set; }
        public byte[][] Streams { get; set; }
    }

    /// <summary>
    /// Raw data sent on a connection; for UDP, with the address it was sent to.
    /// </summary>
    public class SentData
    {
        public ulong Id { get; set; }
        public IPEndPoint Remote { get; set; }
        public byte[] Data { get; set; }
    }

    public static class Network
    {
        /// <summary>
        /// Process id to the full path of its program, for nf_getProcessName.
        /// </summary>
        public static ConcurrentDictionary<uint, string> Processes = new ConcurrentDictionary<uint, string>();

        public static ConcurrentQueue<PostedObject> Posted = new ConcurrentQueue<PostedObject>();

        public static ConcurrentQueue<SentData> Sent = new ConcurrentQueue<SentData>();

        // Host and request line of the last request on each connection, which the library puts
        // into the response's X-EXHDR-REQUEST-HOST and X-EXHDR-REQUEST fields.
        private static ConcurrentDictionary<ulong, string[]> requests = new ConcurrentDictionary<ulong, string[]>();

        /// <summary>
        /// An outgoing TCP connection asks to connect, as the TCP rule (filter, indicate connect
        /// requests) sends it to the handler; it goes on to the filter only when the handler leaves
        /// NF_FILTER set. Returns the flag the handler decided.
        /// </summary>
        public static uint TcpConnect(ulong id, uint processId, IPEndPoint local, IPEndPoint remote)
        {
            var info = new NF_TCP_CONN_INFO()
            {
                filteringFlag = (uint)(NF_FILTERING_FLAG.NF_FILTER | NF_FILTERING_FLAG.NF_INDICATE_CONNECT_REQUESTS),
                processId = processId,
                direction = (byte)NF_DIRECTION.NF_D_OUT,
                localAddress = SockAddr(local),
                remoteAddress = SockAddr(remote)
            };
            NFAPI.Handler.tcpConnectRequest(id, ref info);
            if ((info.filteringFlag & (uint)NF_FILTERING_FLAG.NF_FILTER) != 0)
                NFAPI.Handler.tcpConnected(id, info);
            return info.filteringFlag;
        }

        /// <summary>
        /// Hands a whole HTTP object of the connection to the registered events: first its part
        /// (dataPartAvailable), then the object (dataAvailable). Returns what the part check said.
        /// </summary>
        public static PF_DATA_PART_CHECK_RESULT Deliver(ulong id, PFObject obj)
        {
            var header = PFAPI.pf_readHeader(obj.getStream(1));
            string[] request;
            if (obj.getType() == PF_ObjectType.OBJ_HTTP_REQUEST)
            {
                requests[id] = new[] { header["Host"], Encoding.ASCII.GetString(obj.ToArrays()[0]).TrimEnd('\r', '\n') };
            }
            else if (obj.getType() == PF_ObjectType.OBJ_HTTP_RESPONSE && requests.TryGetValue(id, out request))
            {
                header["X-EXHDR-REQUEST-HOST"] = request[0];
                header["X-EXHDR-REQUEST"] = request[1];
                PFAPI.pf_writeHeader(obj.getStream(1), header);
                foreach (var stream in obj.ToArrays())
                    NFAPI.CountIn(id, stream.Length);
            }
            obj.Rewind();
            var result = PFAPI.Events.dataPartAvailable(id, ref obj);
            obj.Rewind();
            PFAPI.Events.dataAvailable(id, ref obj);
            return result;
        }

        public static void UdpCreated(ulong id, IPEndPoint local)
        {
            NFAPI.Handler.udpCreated(id, new NF_UDP_CONN_INFO() { localAddress = SockAddr(local) });
        }

        /// <summary>
        /// A program sends a datagram on the socket; the handler passes it on, or not.
        /// </summary>
        public static void UdpSend(ulong id, IPEndPoint remote, byte[] data)
        {
            IntPtr address = Marshal.AllocHGlobal(NFAPI.NF_MAX_ADDRESS_LENGTH);
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(SockAddr(remote), 0, address, NFAPI.NF_MAX_ADDRESS_LENGTH);
                Marshal.Copy(data, 0, buffer, data.Length);
                NFAPI.Handler.udpSend(id, address, buffer, data.Length, IntPtr.Zero, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(address);
                Marshal.FreeHGlobal(buffer);
            }
        }

        internal static void Post(ulong id, PF_ObjectType type, byte[][] streams)
        {
            Posted.Enqueue(new PostedObject() { Id = id, Type = type, Streams = streams });
        }

        internal static void Send(ulong id, IntPtr remoteAddress, IntPtr buffer, int length)
        {
            var data = new byte[length];
            Marshal.Copy(buffer, data, 0, length);
            IPEndPoint remote = null;
            if (remoteAddress != IntPtr.Zero)
            {
                var address = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
                Marshal.Copy(remoteAddress, address, 0, address.Length);
                remote = EndPoint(address);
            }
            Sent.Enqueue(new SentData() { Id = id, Remote = remote, Data = data });
        }

        /// <summary>
        /// The 28-byte sockaddr of an endpoint: family, port in network order, then the IPv4
        /// address at 4 or the IPv6 address at 8.
        /// </summary>
        internal static byte[] SockAddr(IPEndPoint endPoint)
        {
            var bytes = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
            BitConverter.GetBytes((ushort)endPoint.AddressFamily).CopyTo(bytes, 0);
            bytes[2] = (byte)(endPoint.Port >> 8);
            bytes[3] = (byte)endPoint.Port;
            endPoint.Address.GetAddressBytes().CopyTo(bytes, endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? 8 : 4);
            return bytes;
        }

        private static IPEndPoint EndPoint(byte[] sockAddr)
        {
            var v6 = BitConverter.ToUInt16(sockAddr, 0) == (ushort)AddressFamily.InterNetworkV6;
            var address = new byte[v6 ? 16 : 4];
            Array.Copy(sockAddr, v6 ? 8 : 4, address, 0, address.Length);
            return new IPEndPoint(new IPAddress(address), sockAddr[2] << 8 | sockAddr[3]);
        }
    }
}
