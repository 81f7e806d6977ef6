/*
 * Sits between the nfapinet driver and an inner event handler, passing driver callbacks on after
 * changing some of them. TCP and UDP connection requests are checked against ProcessManager,
 * blocked or allowed, and the verdict is stored as a per-process rule through RuleManeger; while
 * NetworkBlocked is true all requests are blocked. Connections are attached to FlowControlHandle,
 * whose counters a one-second timer reads to report inbound bytes and switch a download limit on
 * or off. When DNS is set, IPv4 UDP traffic to port 53 goes to that server, and records in
 * dnsConInfo restore the original address on replies.
 */
using System;
using System.Linq;
using nfapinet;
using CallaTec.Filter.Commons;
using System.Net;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// Per-socket DNS record keyed by UDP connection id: the local address, the destination first
    /// used, and whether it was swapped for the configured server.
    /// </summary>
    internal class ORIGINAL_CONN_INFO
    {
        public bool Added { get; set; }

        public byte[] localAddress;
        public byte[] remoteAddress;

        public bool redirected;
    }

    public class NFEventHandler : NF_EventHandler
    {
        /// <summary>
        /// Send is true for outgoing byte counts from tcpSend and udpSend, false for the inbound
        /// delta the timer reports.
        /// </summary>
        public delegate void DataReceviedDelegate(int datalen, bool Send);

        /// <summary>
        /// The timer passes true when it applies the download limit and false when it lifts it,
        /// leaving upload at its default.
        /// </summary>
        public delegate void NetworkLimitStateChangedDelegate(bool state, bool upload = false);

        /// <summary>
        /// New TCP and UDP connections are attached to this handle; the timer reads its counters
        /// and rewrites its limits.
        /// </summary>
        public uint FlowControlHandle;


        private ConcurrentDictionary<ulong, ORIGINAL_CONN_INFO> dnsConInfo;


        public Action<IPEndPoint, IPEndPoint, long, string, byte, string> LogCallBack;
        public bool NetworkBlocked;

        private ApplicationConnections rApp;

        private Limiter limiter;
        private Limiter upLimiter;

        private nfapinet.NF_EventHandlerInternal pfNFEventHandler;
        private int limitStartSecond;
        private int _limit;
        private string _DNS;
        private byte[] dnsBytes;

        /// <summary>
        /// A non-blank value prebuilds dnsBytes as that IPv4 address with port 53; blank or null
        /// sets dnsBytes to null, which turns the UDP redirect paths off.
        /// </summary>
        public string DNS {
            get => _DNS; set
            {
                _DNS = value;
                if (!string.IsNullOrWhiteSpace(_DNS))
                {
                    dnsBytes = NFUtil.createAddressBytes(_DNS, 53, System.Net.Sockets.AddressFamily.InterNetwork);
                }
                else
                {
                    dnsBytes = null;
                }

            }
        }
        /// <summary>
        /// Read by the timer each tick; setting 0 also calls SetWillClose on the entry
        /// limiter.AddApplication("") returns.
        /// </summary>
        public int limit { get => _limit; set {
                _limit = value;
                if (_limit==0)
                {
                    limiter.AddApplication("").SetWillClose();
                }
            } }



        /// <summary>
        /// Becomes outLimit as (uint)(upLimit * 16384) * 8, e.g. 1.5 gives 196608; any value above
        /// 0 also routes TCP sends through upLimiter.
        /// </summary>
        private decimal upLimit;
        private decimal upLimitStartSecond;

        public event DataReceviedDelegate DataReceived;
        private Timer bandWithTimer;

        private object syncObject;

        /// <summary>
        /// oldStat, lastCheckDate and downloadCountDown are locals captured by the timer, so they
        /// persist between ticks and only the timer touches them.
        /// </summary>
        public NFEventHandler(nfapinet.NF_EventHandlerInternal pf_eventhandler, DataReceviedDelegate dataRecevied, NetworkLimitStateChangedDelegate NetworkLimitStateChanged)
        {
            this.syncObject = new object();
            NF_FLOWCTL_STAT oldStat = default(NF_FLOWCTL_STAT);
            DateTime lastCheckDate = DateTime.Now;
            int downloadCountDown = 0;
            bandWithTimer = new Timer(state =>
            {
                NF_FLOWCTL_STAT datanew = default(NF_FLOWCTL_STAT);
                
                if (NFAPI.nf_getFlowCtlStat(FlowControlHandle, ref datanew) == NF_STATUS.NF_STATUS_SUCCESS)
                {

                    // On the first successful tick oldStat is still zeroed, so the delta is the
                    // whole counter value.
                    var byteDifference = (int)(datanew.inBytes - oldStat.inBytes);

                    DataReceived(byteDifference, false);
                    // A tick under limit * 16384 * 7 bytes (229376 for limit 2) counts down, but
                    // only with a positive grace period. With no limit active the countdown stays
                    // 0, so every quiet tick lifts the limit again and moves lastCheckDate
                    // forward.
                    if (limit!=0&&(uint)(limit * 128 * 128 * 7) >= byteDifference && limitStartSecond > 0)
                    {
                        downloadCountDown--;
                        if (downloadCountDown < 0)
                            downloadCountDown = 0;
                        // Refreshing lastCheckDate means the limit can only come back once traffic
                        // has stayed above the threshold for more than limitStartSecond seconds.
                        if (downloadCountDown == 0)
                        {


                            lastCheckDate = DateTime.Now;
                            NF_FLOWCTL_DATA dataOut = new NF_FLOWCTL_DATA()
                            {
                                inLimit = 0,
                                outLimit = (uint)(upLimit * 128 * 128) * 8
                            };
                            NFAPI.nf_modifyFlowCtl(FlowControlHandle, ref dataOut);
                            NetworkLimitStateChanged(false);
                        }

                    }
                    else if (limitStartSecond == 0 || (DateTime.Now - lastCheckDate).TotalSeconds > limitStartSecond)
                    {
                        if (limit > 0)
                        {
                            NF_FLOWCTL_DATA dataOut = new NF_FLOWCTL_DATA()
                            {
                                inLimit = (uint)(limit * 128 * 128) * 8,
                                outLimit = (uint)(upLimit * 128 * 128) * 8
                            };
                            NFAPI.nf_modifyFlowCtl(FlowControlHandle, ref dataOut);
                            // Starting only from 0 stops busy ticks from resetting the countdown,
                            // so an applied limit lifts after limitStartSecond quiet ticks, not
                            // necessarily in a row.
                            if (downloadCountDown == 0)
                                downloadCountDown = limitStartSecond;
                            NetworkLimitStateChanged(true);
                        }
                    }

                    // Only updated after a successful read, so bytes from a failed read fall into
                    // the next delta.
                    oldStat = datanew;

                }

            }, null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(1000));
            this.DataReceived = dataRecevied;

            limiter = new Limiter(pf_eventhandler, dataRecevied, NetworkLimitStateChanged,true);
            upLimiter = new Limiter(pf_eventhandler, dataRecevied, NetworkLimitStateChanged,false);
            pfNFEventHandler = pf_eventhandler;

            var ccount = Environment.ProcessorCount * 2;
            dnsConInfo = new ConcurrentDictionary<ulong, ORIGINAL_CONN_INFO>(ccount, 500);

            rApp = limiter.AddApplication("");

        }

        public void threadStart()
        {
            pfNFEventHandler.threadStart();
        }

        public void threadEnd()
        {
            pfNFEventHandler.threadEnd();
        }

        /// <summary>
        /// Blocked processes get NF_BLOCK; allowed ones get NF_ALLOW and flow-control handle 0. An
        /// NF_CONTROL_FLOW, NF_ALLOW or NF_BLOCK flag is then stored as a head-of-list TCP rule for
        /// the process id. The request reaches the inner handler in every case.
        /// </summary>
        public void tcpConnectRequest(ulong id, ref NF_TCP_CONN_INFO pConnInfo)
        {
            if (!NetworkBlocked)
            {
                NFAPI.nf_setTCPFlowCtl(id, FlowControlHandle);
                // A blank name skips the process checks and rule, leaving the flag as the driver
                // set it.
                var path = NFAPI.nf_getProcessName(pConnInfo.processId);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var processname = Path.GetFileName(path);
                    var processbehavor = ProcessManager.GetProcessBehaviorOrDefault(processname);
                    if (processbehavor == ProcessBehaviors.Blocked)
                    {
                        pConnInfo.filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK;
                    }
                    else if (ProcessManager.IsAllowed(processname))
                    {
                        pConnInfo.filteringFlag= (uint)NF_FILTERING_FLAG.NF_ALLOW;
                        NFAPI.nf_setTCPFlowCtl(id, 0);
                    }
                    if (pConnInfo.filteringFlag == (uint)NF_FILTERING_FLAG.NF_CONTROL_FLOW || pConnInfo.filteringFlag == (uint)NF_FILTERING_FLAG.NF_ALLOW || pConnInfo.filteringFlag == (uint)NF_FILTERING_FLAG.NF_BLOCK)
                    {
                        RuleManeger.AddProcessRule(0, 0, pConnInfo.processId, pConnInfo.filteringFlag, (int)ProtocolType.Tcp, 1);
                    }
                }
            }
            else
            {
                pConnInfo.filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK;
            }
            pfNFEventHandler.tcpConnectRequest(id, ref pConnInfo);
        }

        public void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
            string processname = NFAPI.nf_getProcessName(pConnInfo.processId);
            var addressremote = NFUtil.ipendPoint(pConnInfo.remoteAddress);
            var addresslocal = NFUtil.ipendPoint(pConnInfo.localAddress);
            NFAPI.nf_setTCPFlowCtl(id, FlowControlHandle);
            
            // The name is passed as nf_getProcessName returns it, not cut to a file name as in
            // tcpConnectRequest.
            LogCallBack?.Invoke(addresslocal, addressremote, pConnInfo.processId, processname, pConnInfo.direction,null);
            pfNFEventHandler.tcpConnected(id, ref pConnInfo);
        }
        public void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
            pfNFEventHandler.tcpClosed(id, ref pConnInfo);
        }
        public void tcpReceive(ulong id, IntPtr buf, int len)
        {
            pfNFEventHandler.tcpReceive(id, buf, len);
        }

        /// <summary>
        /// With an upload limit the bytes are copied out of the driver buffer and queued on
        /// upLimiter, which was given the inner handler and callback in the constructor; this
        /// method then neither forwards them nor raises DataReceived. Otherwise the length is
        /// counted and the buffer forwarded unchanged.
        /// </summary>
        public void tcpSend(ulong id, IntPtr buf, int len)
        {
            if (upLimit > 0)
            {
                byte[] data = new byte[len];
                Marshal.Copy(buf, data, 0, len);
                upLimiter.AddApplication("").AddPackage(id, data);
            }
            else
            {
                if (DataReceived != null)
                    DataReceived(len, true);
            pfNFEventHandler.tcpSend(id, buf, len);
                
            }
            
        }

        public void tcpCanReceive(ulong id)
        {
            pfNFEventHandler.tcpCanReceive(id);
        }

        public void tcpCanSend(ulong id)
        {
            pfNFEventHandler.tcpCanSend(id);
        }

        /// <summary>
        /// While DNS is set the socket is tracked; the remote buffer is preallocated because
        /// udpSend copies the original destination into it.
        /// </summary>
        public void udpCreated(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
            NFAPI.nf_setUDPFlowCtl(id, FlowControlHandle);
            if (dnsBytes!=null)
            {
                ORIGINAL_CONN_INFO info = new ORIGINAL_CONN_INFO();
                info.remoteAddress = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
                info.localAddress = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
                info.redirected = false;
                info.Added = true;
                info.localAddress = pConnInfo.localAddress;
                dnsConInfo[id] = info;
            }
            pfNFEventHandler.udpCreated(id, ref pConnInfo);
        }


        /// <summary>
        /// Unlike TCP, any behavior other than Monitor decides the request: Allowed gives NF_ALLOW
        /// and handle 0, everything else NF_BLOCK. Only those two flags become UDP rules.
        /// </summary>
        public void udpConnectRequest(ulong id, ref NF_UDP_CONN_REQUEST pConnReq)
        {
            if (!NetworkBlocked)
            {
                var path = NFAPI.nf_getProcessName(pConnReq.processId);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var processname = Path.GetFileName(path);
                    var processbehavor = ProcessManager.GetProcessBehaviorOrDefault(processname);
                    if (processbehavor != ProcessBehaviors.Monitor)
                    {
                        pConnReq.filteringFlag = (uint)(processbehavor == ProcessBehaviors.Allowed ? NF_FILTERING_FLAG.NF_ALLOW : NF_FILTERING_FLAG.NF_BLOCK);
                        if (pConnReq.filteringFlag == (uint)NF_FILTERING_FLAG.NF_ALLOW)
                        {
                            NFAPI.nf_setUDPFlowCtl(id, 0);
                        }
                    }
                    if (pConnReq.filteringFlag == (uint)NF_FILTERING_FLAG.NF_BLOCK || pConnReq.filteringFlag == (uint)NF_FILTERING_FLAG.NF_ALLOW)
                    {
                        RuleManeger.AddProcessRule(0, 0, pConnReq.processId, pConnReq.filteringFlag, (int)ProtocolType.Udp, 1);
                    }
                }
            }
            else
            {
                pConnReq.filteringFlag = (uint)NF_FILTERING_FLAG.NF_BLOCK;
            }
            // Redirect needs an IPv4 destination on port 53 and a socket tracked by udpCreated;
            // the original destination is saved and the request goes out addressed to dnsBytes.
            if (dnsBytes!=null)
            {
                var addressRemote = NFUtil.ipendPoint(pConnReq.remoteAddress);
                ORIGINAL_CONN_INFO info = new ORIGINAL_CONN_INFO();
                info.localAddress = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
                info.remoteAddress = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
                if (addressRemote.AddressFamily== AddressFamily.InterNetwork && dnsConInfo.TryGetValue(id,out info)&&addressRemote.Port==53)
                {
                    info.remoteAddress = pConnReq.remoteAddress;
                    info.redirected = true;
                    pConnReq.remoteAddress = dnsBytes;
                    pfNFEventHandler.udpConnectRequest(id, ref pConnReq);
                    return;
                }
            }

            pfNFEventHandler.udpConnectRequest(id, ref pConnReq);
        }


        public void udpClosed(ulong id, NF_UDP_CONN_INFO pConnInfo)
        {
            // Also checks Count so sockets tracked before DNS was cleared are still removed.
            if(dnsBytes != null|| dnsConInfo.Count>0)
            {
                dnsConInfo.TryRemove(id, out var _);
            }
            pfNFEventHandler.udpClosed(id, ref pConnInfo);
        }

        /// <summary>
        /// For tracked sockets the reply's source address is rewritten in the driver buffer, so the
        /// program sees the server it addressed.
        /// </summary>
        public void udpReceive(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {

            if (dnsBytes != null)
            {
                ORIGINAL_CONN_INFO info = new ORIGINAL_CONN_INFO();
                info.localAddress = null;
                if (dnsConInfo.TryGetValue(id,out info))
                {
                    if (info.redirected)
                    {
                        Marshal.Copy(info.remoteAddress, 0, remoteAddress, NFAPI.NF_MAX_ADDRESS_LENGTH);
                    }
                    else
                    {
                        // An unredirected socket borrows the saved destination of the first
                        // redirected socket the enumeration meets with the same local address;
                        // with no match the address stays.
                        foreach (var entry in dnsConInfo)
                        {
                            if (entry.Value.redirected)
                            {
                                if (entry.Value.localAddress.SequenceEqual(info.localAddress))
                                {
                                    Marshal.Copy(entry.Value.remoteAddress, 0, remoteAddress, NFAPI.NF_MAX_ADDRESS_LENGTH);
                                    break;
                                }
                            }
                        }
                    }
                    pfNFEventHandler.udpReceive(id, remoteAddress, buf, len, options);
                    return;
                }

            }

            pfNFEventHandler.udpReceive(id, remoteAddress, buf, len, options);
        }

        public void udpSend(ulong id, IntPtr remoteAddress, IntPtr buf, int len, IntPtr options, int optionsLen)
        {
            if (DataReceived != null)
                DataReceived(len, true);
            if (dnsBytes!=null)
            {
                var addressremote = NFUtil.ipendPoint(remoteAddress);

                // IPv4 datagrams to port 53 on a tracked socket go to the configured server; the
                // first one saves the real destination for rewriting replies. Datagrams of
                // untracked sockets are forwarded unchanged.
                if (addressremote.AddressFamily==AddressFamily.InterNetwork && addressremote.Port == 53)
                {
                    ORIGINAL_CONN_INFO info = new ORIGINAL_CONN_INFO();
                    info.localAddress = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];
                    info.remoteAddress = new byte[NFAPI.NF_MAX_ADDRESS_LENGTH];

                    if (dnsConInfo.TryGetValue(id, out info))
                    {
                        if (info.redirected == false)
                        {
                            Marshal.Copy(remoteAddress, info.remoteAddress, 0, NFAPI.NF_MAX_ADDRESS_LENGTH);
                            info.redirected = true;
                        }
                        // Overwrites the driver's address buffer in place before the inner handler
                        // sends.
                        Marshal.Copy(dnsBytes, 0, remoteAddress, NFAPI.NF_MAX_ADDRESS_LENGTH);
                    }

                }
            }
            pfNFEventHandler.udpSend(id, remoteAddress, buf, len, options);
        }

        public void udpCanReceive(ulong id)
        {
            pfNFEventHandler.udpCanReceive(id);
        }

        public void udpCanSend(ulong id)
        {
            pfNFEventHandler.udpCanSend(id);
        }


        /// <summary>
        /// Setting limit through its property makes 0 also call SetWillClose; nothing reaches the
        /// driver here, the timer reads the new values on its next tick.
        /// </summary>
        internal void ApplyLimit(int networkLimit, int networkLimitTimer,decimal networkUploadLimit,int networkUploadLimitTimer)
        {
            limit = networkLimit;
            limitStartSecond = networkLimitTimer;
            upLimit = networkUploadLimit;
            upLimitStartSecond = networkUploadLimitTimer;
        }

        internal void AddExcludeProcess(ProcessModel process)
        {
            lock (this.syncObject)
            {
                ProcessManager.Add(process);
            }
        }

        internal void ClearExcludedProcess()
        {
            ProcessManager.Clear();
        }
    }
}
