using CallaTec.Filter.Client.MVVMLibrary.Models;
using CallaTec.Filter.Commons;
using CallaTec.Filter.Core;
using CallaTec.Filter.Server.Core.WebServiceProxy;
using CallaTec.Filter.SocketMessages;
using CallaTec.Filter.Utilities;
using CallaTec.SocketLibrary.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;

namespace CallaTec.Filter.Client.Core
{
    /// <summary>
    /// The client's side of the socket protocol whose server side is ServerModel. It connects to
    /// ServerName:Port of the ClientSetting, identifies itself, answers Ping, applies what the
    /// server sends through the On... callbacks and asks the server about each address. After a
    /// drop it connects again.
    /// </summary>
    public class FilterClientModel : INotifyPropertyChanged
    {
        private static FilterClientModel _Instance;
        public static FilterClientModel Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new FilterClientModel();
                return _Instance;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ClientSetting ClientSetting { get; set; }

        public Action<string> OnBlockedContentChange { get; set; }
        public Action<bool> OnFilterResponseChange { get; set; }
        public Action<bool> OnNetworkBlocked { get; set; }
        public Action OnOverrideOrExceeded { get; set; }
        public Action<ServerControlledItems, List<ProcessModel>, ProcessBehaviors> OnApplyServerControlledItems { get; set; }
        public Action<int, int, decimal, int> OnApplyLimiter { get; set; }
        public Action<string> OnSetDNS { get; set; }

        private const int BufferSize = 8192;
        private const int ReconnectDelay = 5000;
        private SocketLibrary.Client.Client client;
        private Timer reconnectTimer;
        private object connectLock = new object();
        private object syncObject = new object();
        private Dictionary<Guid, KeyValuePair<string, CallbackWrapper>> callbacks = new Dictionary<Guid, KeyValuePair<string, CallbackWrapper>>();
        private SiteBuffer<string> BlockedSites = new SiteBuffer<string>(1000);
        private SiteBuffer<string> AllowedSites = new SiteBuffer<string>(1000);
        private SiteBuffer<string> VisitedSites = new SiteBuffer<string>(1000);
        private Regex regExForBadwordsCompiled;
        private string disbacakIP = "127.0.0.1";
        private DateTime lastIpCheck = DateTime.Now;
        private string mac;

        private FilterClientModel()
        {
            reconnectTimer = new Timer(state => Connect(), null, Timeout.Infinite, Timeout.Infinite);
        }

        string _Status;
        public string Status
        {
            get { return _Status; }
            set
            {
                _Status = value;
                OnPropertyChanged("Status");
            }
        }

        string _ServerName;
        public string ServerName
        {
            get { return _ServerName; }
            set
            {
                _ServerName = value;
                OnPropertyChanged("ServerName");
            }
        }

        bool _Connected;
        public bool Connected
        {
            get { return _Connected; }
            set
            {
                _Connected = value;
                OnPropertyChanged("Connected");
            }
        }

        /// <summary>
        /// Starts a connection to the server of the ClientSetting; an empty server name is looked
        /// for on the LAN first. Success, failure and a later drop arrive as socket events; a
        /// failure or a drop tries again after a few seconds.
        /// </summary>
        public void Connect()
        {
            lock (connectLock)
            {
                if (Connected)
                    return;
                try
                {
                    Status = "Sunucuya bağlanılıyor..";
                    if (string.IsNullOrWhiteSpace(ClientSetting.ServerName))
                    {
                        ClientSetting.ServerName = ServerFinder.find(ClientSetting.Port + 1);
                    }
                    ServerName = ClientSetting.ServerName;
                    if (string.IsNullOrWhiteSpace(ServerName))
                    {
                        Client_Dropped();
                        return;
                    }
                    IPAddress address;
                    if (!IPAddress.TryParse(ServerName, out address))
                    {
                        var addresses = Dns.GetHostAddresses(ServerName);
                        address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
                    }

                    var oldClient = client;
                    var newClient = new SocketLibrary.Client.Client(BufferSize);
                    newClient.Init();
                    // Events of a replaced client are ignored, so a late drop of the old
                    // connection does not touch the new one.
                    newClient.Connecting += (guid, remote, local) => { if (client == newClient) Client_Connecting(local); };
                    newClient.Disconnecting += (guid, remote, local) => { if (client == newClient) Client_Dropped(); };
                    newClient.ConnectionProblem += (error, remote) => { if (client == newClient) Client_Dropped(); };
                    newClient.DataReceived += (guid, type, data, remote) => { if (client == newClient) Client_DataReceived(type, data); };
                    client = newClient;
                    if (oldClient != null)
                        oldClient.Dispose();
                    if (!client.Start(new IPEndPoint(address, ClientSetting.Port)))
                        Client_Dropped();
                }
                catch (Exception)
                {
                    Client_Dropped();
                }
            }
        }

        private void Client_Connecting(EndPoint local)
        {
            Connected = true;
            Status = "Sunucuya bağlandı";
            string macAddress = null;
            try
            {
                macAddress = new NetworkUtility().GetMACAddressPrefered();
            }
            catch { }
            SendMessage(new ClientIdentity()
            {
                MasaNo = ClientSetting.MasaNo,
                ClientName = ClientSetting.ClientName,
                IPAddress = local is IPEndPoint ? ((IPEndPoint)local).Address.ToString() : null,
                MacAddress = macAddress,
                Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()
            }, MessageType.Identity);
        }

        private void Client_Dropped()
        {
            Connected = false;
            Status = "Sunucu bağlantısı yok, yeniden denenecek..";
            // Without the server the DNS it gave is dropped (OnSetDNS passes null while disconnected).
            if (OnSetDNS != null && ClientSetting != null)
                OnSetDNS(ClientSetting.DNS);
            reconnectTimer.Change(ReconnectDelay, Timeout.Infinite);
        }

        private void Client_DataReceived(int messageType, byte[] data)
        {
            try
            {
                switch ((MessageType)messageType)
                {
                    case MessageType.Ping:
                        SendMessage("Pong", MessageType.Pong);
                        break;
                    case MessageType.ClientResponse:
                        ApplyClientResponse(data.DeSerialize<ClientResponse>());
                        break;
                    case MessageType.QueryBlackList:
                        QueryAnswered(data.DeSerialize<BlackListQuery>());
                        break;
                    case MessageType.BlockedWords:
                        ParseBlockedWords(data.DeSerialize<List<BlockedWordMessage>>());
                        break;
                    case MessageType.ChangedSites:
                        // Any change to the lists may change an answer already kept.
                        ClearCache();
                        break;
                    case MessageType.ProcessList:
                        ClientSetting.Processes = data.DeSerialize<List<ProcessModel>>();
                        OnApplyServerControlledItems?.Invoke(null, ClientSetting.Processes, ClientSetting.DefaultProcessBehavior);
                        break;
                    case MessageType.ClientLimitExceeded:
                    case MessageType.OverrideID:
                        OnOverrideOrExceeded?.Invoke();
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the server's settings for this client, applies each part and saves them.
        /// </summary>
        private void ApplyClientResponse(ClientResponse response)
        {
            ClientSetting.ClientPassword = response.ClientPassword;
            ClientSetting.Token = response.Token;
            ClientSetting.UserID = response.UserID;
            ClientSetting.WithAds = response.WithAds;
            ClientSetting.FilterActive = response.FilterActive;
            ClientSetting.ContentFilterActive = response.WordBlock;
            ClientSetting.ContentFilterBlockDefault = response.ContentFilterBlock;
            ClientSetting.NetworkLimit = response.NetworkLimit;
            ClientSetting.NetworkLimitTimer = response.NetworkLimitTimer;
            ClientSetting.NetworkUploadLimit = response.NetworkUploadLimit;
            ClientSetting.NetworkUploadLimitTimer = response.NetworkUploadLimitTimer;
            ClientSetting.SendUsbChanges = response.SendUsbChanges;
            ClientSetting.DeclineRemovable = response.DeclineRemovable;
            ClientSetting.BlockedPageHtml = response.BlockedPageContent;
            ClientSetting.DNS = response.DNS;
            ClientSetting.AllowedTlds = response.AllowedTLDs;
            ClientSetting.BlockedTlds = response.BlockedTLDs;
            ClientSetting.Processes = response.Processes;
            ClientSetting.DefaultProcessBehavior = response.DefaultProcessBehavior;
            ClientSetting.ServerControlledItem = response.ServerControlledItem == null ? null : new GZip().Compress(response.ServerControlledItem);

            ClearCache();
            ParseBlockedWords(response.BlockedWords);
            SetTlds(ClientSetting.AllowedTlds, ClientSetting.BlockedTlds);
            SetServerControlledItems(ClientSetting.ServerControlledItem);
            OnApplyLimiter?.Invoke(ClientSetting.NetworkLimit, ClientSetting.NetworkLimitTimer, ClientSetting.NetworkUploadLimit, ClientSetting.NetworkUploadLimitTimer);
            OnBlockedContentChange?.Invoke(ClientSetting.BlockedPageHtml);
            OnFilterResponseChange?.Invoke(!ClientSetting.ContentFilterActive);
            OnNetworkBlocked?.Invoke(response.NetworkStopped);
            OnSetDNS?.Invoke(ClientSetting.DNS);
            FileOperations.SaveClientSetting(ClientSetting);
        }

        /// <summary>
        /// Sends nothing while disconnected; a failed send is dropped.
        /// </summary>
        public void SendMessage(object data, MessageType messageType)
        {
            var current = client;
            if (!Connected || current == null)
                return;
            try
            {
                current.SendData(CallaTec.Filter.Utilities.Extensions.Serialize<object>(data), (int)messageType);
            }
            catch (Exception)
            {
            }
        }

        public void NetworkStateChanged(bool state, bool upload)
        {
            SendMessage(state, MessageType.NetworkLimitState);
        }

        /// <summary>
        /// Builds the connection's IP log, as ServerFilterClient does on the server, and sends it.
        /// </summary>
        public void LogCallBack(IPEndPoint Source, IPEndPoint Remote, long ProcessID, string ProcessName, byte Direction, string url)
        {
            Thread t = new Thread(() =>
            {
                // The public address is fetched at most once every 10 minutes.
                if (string.IsNullOrEmpty(disbacakIP) || (DateTime.Now - lastIpCheck).TotalMinutes > 10)
                {
                    try
                    {
                        var wsh = new FilterWebServiceClient(new BasicHttpBinding(BasicHttpSecurityMode.None), new EndpointAddress(CallaTec.Filter.Server.Core.ServerFilterClient.SERVICE_ADDRESS));
                        wsh.Open();
                        disbacakIP = wsh.GetMyIP();
                        if (wsh.State == CommunicationState.Opened)
                            wsh.Close();
                    }
                    catch (Exception)
                    {
                        disbacakIP = disbacakIP != null ? disbacakIP : "127.0.0.1";
                    }
                    lastIpCheck = DateTime.Now;
                }
                if (string.IsNullOrWhiteSpace(mac))
                    mac = new NetworkUtility().GetMACAddressPrefered();

                SendMessage(new IPLog()
                {
                    Mac = mac,
                    LocalIP = Source.Address.ToString(),
                    DestinationPort = Remote.Port,
                    SourcePort = Source.Port,
                    ProcessID = ProcessID,
                    ProcessName = ProcessName,
                    SourceIP = disbacakIP,
                    DestionationIP = Remote.Address.ToString(),
                    Direction = Direction,
                    Url = url
                }, MessageType.IpLog);
            });
            t.Start();
        }

        public void AddToVisited(string url)
        {
            lock (syncObject)
            {
                if (!VisitedSites.Contains(url))
                    VisitedSites.AddTo(url);
            }
        }

        /// <summary>
        /// Hands the stored server-controlled items, with the processes and the default process
        /// behaviour, to OnApplyServerControlledItems.
        /// </summary>
        public void SetServerControlledItems(byte[] serverControlledItems)
        {
            var items = serverControlledItems == null ? null : new GZip().Decompress<ServerControlledItems>(serverControlledItems);
            OnApplyServerControlledItems?.Invoke(items, ClientSetting.Processes, ClientSetting.DefaultProcessBehavior);
        }

        /// <summary>
        /// Feeds URLUtility's allow and block parsers one domain ending a line, as ServerModel
        /// does; null is an empty list.
        /// </summary>
        public void SetTlds(List<string> allowedTlds, List<string> blockedTlds)
        {
            URLUtility.initAllowParser(TldStream(allowedTlds));
            URLUtility.initBlockParser(TldStream(blockedTlds));
        }

        private Stream TldStream(List<string> tlds)
        {
            var stream = new MemoryStream();
            TextWriter writer = new StreamWriter(stream);
            foreach (var item in tlds ?? new List<string>())
            {
                writer.WriteLine(item);
            }
            writer.Flush();
            return stream;
        }

        /// <summary>
        /// An address is asked of the server (unless an earlier answer is kept) and the answer
        /// comes back through callBlocked; page text is checked here against the blocked words the
        /// server sent. While the filter is off or the server is away nothing is blocked.
        /// </summary>
        public bool QueryBlackList(BLACKLISTTYPE type, string url, ref string content, bool addAdScript, bool addUrlLog, Action<bool, bool> callBlocked)
        {
            bool block = false;
            if (ClientSetting.FilterActive && !string.IsNullOrWhiteSpace(url))
            {
                if (type == BLACKLISTTYPE.Url)
                {
                    bool known;
                    lock (syncObject)
                    {
                        block = BlockedSites.Contains(url);
                        known = block || AllowedSites.Contains(url) || VisitedSites.Contains(url);
                    }
                    if (!known && Connected)
                    {
                        var query = new BlackListQuery() { QueryType = BlackListQueryTypeEnum.URL, Url = url, Content = "", AddUrlLog = addUrlLog, Guid = Guid.NewGuid() };
                        var wrapper = new CallbackWrapper(callBlocked, query.Guid);
                        wrapper.RemoveMe = RemoveCallback;
                        lock (syncObject)
                        {
                            callbacks[query.Guid] = new KeyValuePair<string, CallbackWrapper>(url, wrapper);
                        }
                        SendMessage(query, MessageType.QueryBlackList);
                        return false;
                    }
                }
                else if (ClientSetting.ContentFilterActive && !string.IsNullOrWhiteSpace(content) && regExForBadwordsCompiled != null)
                {
                    bool allowed;
                    lock (syncObject)
                    {
                        allowed = AllowedSites.Contains(url);
                    }
                    // An allowed site is not scanned. A word match blocks only when
                    // ContentFilterBlockDefault is set; without it nothing is reported either.
                    var matches = allowed ? null : regExForBadwordsCompiled.Matches(content.ToLowerInvariant());
                    if (matches != null && matches.Count > 0 && ClientSetting.ContentFilterBlockDefault)
                    {
                        string resultTld;
                        // A page under an allowed domain ending passes, and the server hears of it.
                        block = !URLUtility.IsIn(url, true, out resultTld);
                        SendMessage(new ContentBlocked()
                        {
                            Url = url,
                            FindedURL = url,
                            Allowed = !block,
                            BlockedWords = matches.Cast<Match>().Select(m => new BlockedWordMessage() { ID = 0, MatchWholeWord = false, Word = m.Groups[0].Value }).ToList()
                        }, MessageType.BlockedContent);
                        if (!block)
                            SendMessage(resultTld + "|-~-~-|" + url, MessageType.TLDMessage);
                    }
                }
            }
            callBlocked(block, false);
            return block;
        }

        /// <summary>
        /// The server's answer: a listed address is blocked or allowed as the list says, an
        /// unlisted one is blocked when its domain ending is on the blocked list.
        /// </summary>
        private void QueryAnswered(BlackListQuery answer)
        {
            KeyValuePair<string, CallbackWrapper> pending;
            lock (syncObject)
            {
                if (!callbacks.TryGetValue(answer.Guid, out pending))
                    return;
                callbacks.Remove(answer.Guid);
            }
            pending.Value.timeOutTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            string url = pending.Key;
            bool block = answer.Response == UrlCheckResposeEnum.Blocked;
            string resultTld;
            if (answer.Response == UrlCheckResposeEnum.NotFound && URLUtility.IsIn(url, false, out resultTld))
            {
                block = true;
                SendMessage(resultTld + "|-~-~-|" + answer.Url, MessageType.TLDMessage);
            }
            lock (syncObject)
            {
                if (block)
                    BlockedSites.AddTo(url);
                else if (answer.Response == UrlCheckResposeEnum.Allowed)
                    AllowedSites.AddTo(url);
            }
            pending.Value.Callback(block, false);
        }

        private void RemoveCallback(Guid guid)
        {
            lock (syncObject)
            {
                callbacks.Remove(guid);
            }
        }

        private void ClearCache()
        {
            lock (syncObject)
            {
                BlockedSites.Clear();
                AllowedSites.Clear();
                VisitedSites.Clear();
            }
        }

        /// <summary>
        /// Builds the word pattern as ServerFilterClient.ParseBlockedWords does: whole words get
        /// \b anchors, the others match anywhere; an empty list clears it.
        /// </summary>
        private void ParseBlockedWords(List<BlockedWordMessage> blockWords)
        {
            if (blockWords == null)
                return;
            var wholeWordString = string.Join("|", blockWords.Where(u => u.MatchWholeWord).Select(u => Regex.Escape(u.Word.ToLowerInvariant())));
            var notWholeWordString = string.Join("|", blockWords.Where(u => !u.MatchWholeWord).Select(u => Regex.Escape(u.Word.ToLowerInvariant())));
            var expressions = new List<string>();
            if (wholeWordString != "")
                expressions.Add(@"\b(" + wholeWordString + @")\b");
            if (notWholeWordString != "")
                expressions.Add("(" + notWholeWordString + ")");
            regExForBadwordsCompiled = expressions.Count > 0 ? new Regex(string.Join("|", expressions), RegexOptions.Compiled) : null;
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
