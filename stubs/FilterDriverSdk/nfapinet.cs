// STAND-IN for the network part (nfapinet) of the traffic-filter driver SDK that the filter engine
// (CallaTec.Filter.Core) is built on. The real one is a Windows kernel driver with native DLLs and cannot be had,
// so this file holds only the members the engine calls, written from those calls. It intercepts nothing:
// it keeps the handler nf_init registers, the rules in the order added and the flow-control
// settings in memory, and FilterDriverSdk.Network plays the driver by calling that handler.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace nfapinet
{
    public enum NF_STATUS
    {
        NF_STATUS_SUCCESS = 0,
        NF_STATUS_FAIL = -1
    }

    /// <summary>
    /// NF_ALLOW (0) lets the traffic pass unfiltered; only NF_FILTER hands it to the handler.
    /// </summary>
    [Flags]
    public enum NF_FILTERING_FLAG
    {
        NF_ALLOW = 0,
        NF_BLOCK = 1,
        NF_FILTER = 2,
        NF_READONLY = 4,
        NF_CONTROL_FLOW = 8,
        NF_INDICATE_CONNECT_REQUESTS = 16
    }

    public enum NF_DIRECTION
    {
        NF_D_IN = 1,
        NF_D_OUT = 2,
        NF_D_BOTH = 3
    }

    /// <summary>
    /// Addresses are 28-byte sockaddr buffers (family, port in network order, address).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_TCP_CONN_INFO
    {
        public uint filteringFlag;
        public uint processId;
        public byte direction;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NFAPI.NF_MAX_ADDRESS_LENGTH)]
        public byte[] localAddress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NFAPI.NF_MAX_ADDRESS_LENGTH)]
        public byte[] remoteAddress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NF_UDP_CONN_INFO
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NFAPI.NF_MAX_ADDRESS_LENGTH)]
        public byte[] localAddress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NF_UDP_CONN_REQUEST
    {
        public uint filteringFlag;
        public uint processId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NFAPI.NF_MAX_ADDRESS_LENGTH)]
        public byte[] remoteAddress;
    }

    public class NF_RULE
    {
        public int protocol;
        public uint processId;
        public uint direction;
        public ushort remotePort;
        public ushort ip_family;
        public byte[] remoteIpAddress;
        public byte[] remoteIpAddressMask;
        public uint filteringFlag;
    }

    public struct NF_FLOWCTL_DATA
    {
        public ulong inLimit;
        public ulong outLimit;
    }

    public struct NF_FLOWCTL_STAT
    {
        public ulong inBytes;
        public ulong outBytes;
    }

    /// <summary>
    /// What the driver calls for each event of a filtered connection.
    /// </summary>
    public interface NF_EventHandler
    {
        void threadStart();
        void threadEnd();
        void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
        void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo);
        void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo);
        void tcpReceive(ulong id, IntPtr buf, int len);
        void tcpSend(ulong id, IntPtr buf, int len);
        void tcpCanReceive(ulong id);
        void tcpCanSend(ulong id);
        void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo);
        void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq);
        void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo);
        void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen);
        void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen);
        void udpCanReceive(ulong id);
        void udpCanSend(ulong id);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NF_ThreadEvent();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NF_ConnectionEvent(ulong id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NF_TcpConnInfoEvent(ulong id, ref NF_TCP_CONN_INFO pConnInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NF_DataEvent(ulong id, IntPtr buf, int len);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NF_UdpConnInfoEvent(ulong id, ref NF_UDP_CONN_INFO pConnInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NF_UdpConnRequestEvent(ulong id, ref NF_UDP_CONN_REQUEST pConnReq);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NF_UdpDataEvent(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options);

    /// <summary>
    /// The unmanaged handler table (function pointers) that the protocol filter hands out through
    /// pfapinet.PFAPI.pf_getNFEventHandler.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NF_EventHandlerInternal
    {
        public NF_ThreadEvent threadStart;
        public NF_ThreadEvent threadEnd;
        public NF_TcpConnInfoEvent tcpConnectRequest;
        public NF_TcpConnInfoEvent tcpConnected;
        public NF_TcpConnInfoEvent tcpClosed;
        public NF_DataEvent tcpReceive;
        public NF_DataEvent tcpSend;
        public NF_ConnectionEvent tcpCanReceive;
        public NF_ConnectionEvent tcpCanSend;
        public NF_UdpConnInfoEvent udpCreated;
        public NF_UdpConnRequestEvent udpConnectRequest;
        public NF_UdpConnInfoEvent udpClosed;
        public NF_UdpDataEvent udpReceive;
        public NF_UdpDataEvent udpSend;
        public NF_ConnectionEvent udpCanReceive;
        public NF_ConnectionEvent udpCanSend;
    }

    public static class NFAPI
    {
        public const int NF_MAX_ADDRESS_LENGTH = 28;

        internal static NF_EventHandler Handler;
        private static List<NF_RULE> rules = new List<NF_RULE>();
        private static Dictionary<uint, NF_FLOWCTL_DATA> flowControls = new Dictionary<uint, NF_FLOWCTL_DATA>();
        private static Dictionary<uint, NF_FLOWCTL_STAT> flowStats = new Dictionary<uint, NF_FLOWCTL_STAT>();
        private static Dictionary<ulong, uint> connectionFlowControls = new Dictionary<ulong, uint>();
        private static object syncObj = new object();

        /// <summary>
        /// The rules in the driver's order: the first that matches decides.
        /// </summary>
        public static NF_RULE[] Rules
        {
            get { lock (syncObj) { return rules.ToArray(); } }
        }

        public static NF_STATUS nf_init(string driverName, NF_EventHandler handler)
        {
            Handler = handler;
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        public static void nf_free()
        {
            Handler = null;
        }

        /// <summary>
        /// toHead 1 puts the rule first, anything else appends it.
        /// </summary>
        public static NF_STATUS nf_addRule(NF_RULE rule, int toHead)
        {
            lock (syncObj)
            {
                if (toHead == 1)
                    rules.Insert(0, rule);
                else
                    rules.Add(rule);
            }
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        public static NF_STATUS nf_deleteRules()
        {
            lock (syncObj)
            {
                rules.Clear();
            }
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        /// <summary>
        /// The full path of the process, "" when the driver knows no such process.
        /// </summary>
        public static string nf_getProcessName(uint processId)
        {
            string path;
            return FilterDriverSdk.Network.Processes.TryGetValue(processId, out path) ? path : "";
        }

        public static NF_STATUS nf_addFlowCtl(ref NF_FLOWCTL_DATA data, ref uint handle)
        {
            lock (syncObj)
            {
                handle = (uint)flowControls.Count + 1;
                flowControls[handle] = data;
                flowStats[handle] = default(NF_FLOWCTL_STAT);
            }
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        public static NF_STATUS nf_modifyFlowCtl(uint handle, ref NF_FLOWCTL_DATA data)
        {
            lock (syncObj)
            {
                if (!flowControls.ContainsKey(handle))
                    return NF_STATUS.NF_STATUS_FAIL;
                flowControls[handle] = data;
            }
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        /// <summary>
        /// The bytes counted so far on the connections bound to the handle.
        /// </summary>
        public static NF_STATUS nf_getFlowCtlStat(uint handle, ref NF_FLOWCTL_STAT stat)
        {
            lock (syncObj)
            {
                if (!flowStats.TryGetValue(handle, out stat))
                    return NF_STATUS.NF_STATUS_FAIL;
            }
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        /// <summary>
        /// Handle 0 takes the connection out of flow control.
        /// </summary>
        public static NF_STATUS nf_setTCPFlowCtl(ulong id, uint handle)
        {
            lock (syncObj)
            {
                connectionFlowControls[id] = handle;
            }
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        public static NF_STATUS nf_setUDPFlowCtl(ulong id, uint handle)
        {
            return nf_setTCPFlowCtl(id, handle);
        }

        /// <summary>
        /// Counts bytes that came in on a connection against its flow-control handle.
        /// </summary>
        internal static void CountIn(ulong id, int length)
        {
            lock (syncObj)
            {
                uint handle;
                NF_FLOWCTL_STAT stat;
                if (connectionFlowControls.TryGetValue(id, out handle) && flowStats.TryGetValue(handle, out stat))
                {
                    stat.inBytes += (ulong)length;
                    flowStats[handle] = stat;
                }
            }
        }
    }
}
