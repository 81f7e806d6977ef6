/*
 * Runs the server side of the filter as one shared instance that ties together licence checks,
 * stored settings, a socket listener for client machines, a web-service proxy, a push client and a
 * notification popup. The constructor loads general settings and checks the stored session.
 * Without a session it only builds an activation view model. With one it starts timers, builds one
 * model per client slot, creates the listener, and spawns threads that fetch server-controlled
 * items and connect the push client. Client messages come in through Listener_DataReceived, which
 * finds the FilterMasaModel by socket GUID and answers through SendMessage. Settings changes reach
 * every connected client through SendAllClientResponse. Timer callbacks run on thread-pool
 * threads, so UI work goes through the WPF dispatcher, and "in process" flags stop each long job
 * from overlapping itself.
 */
using CallaTec.Filter.Commons;
using CallaTec.Filter.Models;
using CallaTec.Filter.Resources;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using CallaTec.Filter.Server.MVVMLibrary.Views.Notifications;
using CallaTec.Filter.SignalR.Core;
using CallaTec.Filter.SocketMessages;
using CallaTec.Filter.Utilities;
using CallaTec.MVVM;
using CallaTec.SocketLibrary.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Syndication;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using Application = System.Windows.Application;
using CustomPopupPlacement = System.Windows.Controls.Primitives.CustomPopupPlacement;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageType = CallaTec.Filter.SocketMessages.MessageType;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Screen = System.Windows.Forms.Screen;
using Timer = System.Threading.Timer;

namespace CallaTec.Filter.Server.Core
{
    public sealed class ServerModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every FilterWebServiceClient in this class is built from this one binding instance, and
        /// SecurityMode None means plain HTTP. initialize raises its message, buffer and
        /// reader-quota limits to int.MaxValue so large compressed payloads can be received.
        /// UpdateTimerCallback sets a ten-minute ReceiveTimeout on it before creating its proxy.
        /// </summary>
        private BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
        /// <summary>
        /// The single web-service endpoint paired with binding for every proxy created here.
        /// </summary>
        private EndpointAddress epa = new EndpointAddress(
"http://www.filter-vendor.example/FilterWebService.svc");
        /// <summary>
        /// Only Listener_Disconnected takes this lock, around its lookup and reset of the matching
        /// client model.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// Holds addresses that already produced a website notification. AddWebsiteNotificaton and
        /// AddTLDNotificaton skip any URL found here. Only AddWebsiteNotificaton adds to it, and
        /// nothing in this class removes entries, so an address is shown at most once per instance
        /// by that path.
        /// </summary>
        private ConcurrentBag<string> NotifiedSites = new ConcurrentBag<string>();
        private object syncObject = new object();
        /// <summary>
        /// Holds the decompressed licence token. LicenceInfo and CheckToken overwrite it, and
        /// web-service calls pass it together with userid.
        /// </summary>
        private string token = "";
        /// <summary>
        /// Lets the first CheckToken call, made from the constructor, succeed on a locally readable
        /// session without contacting the web service. Later hourly calls clear no flag and always
        /// go through CheckTokenFromWebService.
        /// </summary>
        private bool FirstInit = true;
        private SignalRClientForServer signalRClient;
        /// <summary>
        /// Backing field for Instance; it is assigned on first access.
        /// </summary>
        private static ServerModel _Instance;
        /// <summary>
        /// Keeps every periodic timer referenced from this object. A System.Threading.Timer with no
        /// remaining reference can be collected and stop firing.
        /// </summary>
        private Timer generalBandwithTimer, updateTimer, lCheckTimer, WorkingTimer, pingTimer, processUpdateTimer, ccfUpdateTimer;
        private int userid;
        /// <summary>
        /// Holds semicolon-separated IP-log lines queued by AddIpLog from socket and filter
        /// threads. IpLoadTimerCallBack drains it into today's CSV file every 15 seconds.
        /// </summary>
        private ConcurrentQueue<string> ipLogTemp = new ConcurrentQueue<string>();
        public ServerFilterClient serverFilterClient;
        private Popup _NotificationsPopup;
        private NotificationsWorkspaceViewModel _NotificationWorkspace;
        public ServerWorkspaceModel ServerViewModel { get; set; }

        /// <summary>
        /// Used by DeActivatePopup to bring the popup's window to the foreground after marking it
        /// non-activating.
        /// </summary>
        [DllImport("USER32.DLL", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Used together with GetWindowLong to read, modify and write back the popup window's
        /// extended style.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        private IPlogExporter iplogExporter;

        /// <summary>
        /// Index -20 selects the extended window style when passed to GetWindowLong and
        /// SetWindowLong.
        /// </summary>
        const int GWL_EXSTYLE = (-20);
        /// <summary>
        /// Extended-style bit that keeps a window from becoming the foreground window when clicked.
        /// ActivatePopup removes it and DeActivatePopup adds it.
        /// </summary>
        const int WS_EX_NOACTIVATE = 0x08000000;
        private string _AssemblyVersion;
        /// <summary>
        /// Holds the last set fetched from the web service. It is copied into every ClientResponse
        /// and stays null until GetServerControlledItems gets a reply.
        /// </summary>
        private ServerControlledItems serverControlledItems;
        /// <summary>
        /// Set for the whole run of ProcessUpdateTimerCallback; overlapping timer ticks return at
        /// once while it is set.
        /// </summary>
        private bool processUpdateInProgress;
        /// <summary>
        /// Holds the connected count last sent through the push client; pingTimerCallback sends
        /// only when the count differs from this.
        /// </summary>
        private int lastClientCount;
        /// <summary>
        /// UpdateTimerCallback and the filter-list update callback each return early while either
        /// this flag or CCFUpdateInProcess is set.
        /// </summary>
        private bool UpdateInProcess;
        /// <summary>
        /// Makes the popup open only for the first non-expiry licence error message
        /// UpdateTimerCallback receives during this instance's life.
        /// </summary>
        private bool expiredWarned;
        private bool CCFUpdateInProcess;
        /// <summary>
        /// Cache built by GetBlockedForClients. ServerViewModel_WordsChanged sets it to null so the
        /// next call reloads it from the repository.
        /// </summary>
        private List<BlockedWordMessage> _blockedWordsResult;
        private Timer logTimer;
        private bool ipLogInProcess;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised after licence activation, token loss or clearing client names. This is separate
        /// from the static FilterServerCore.RestartRequest delegate used by the push-client
        /// handlers.
        /// </summary>
        public event EventHandler RestartRequest;

        public ServerModel()
        {
            #region General Settings

            // Settings load first because CheckToken reads GeneralSettings.Session and everything
            // in initialize reads GeneralSettings.
            var repo = new GeneralSettingRepository();
            var src = repo.GetGeneralSetting();
            // Subscribed before initialize runs. generalSetting_Saved therefore null-checks
            // serverFilterClient and MasaViewModels, which may not exist yet when it fires.
            src.Saved += generalSetting_Saved;

            GeneralSettings = src;
            #endregion
            #region Check Token
            // Without a readable session and token the constructor stops here. ServerViewModel,
            // Listener, serverFilterClient and the timers all stay null, and only the activation
            // view model is usable; its request handler raises RestartRequest.
            if (!CheckToken())
            {
                ActivationModel = new LicenceActivationViewModel();
                ActivationModel.ActivationRequest += ActivationModel_ActivationRequest;
                return;
            }
            #endregion

            // initialize must run before the threads below, because they use serverFilterClient
            // and ServerViewModel.
            initialize();

            // Runs on its own thread, created with default settings, so it is a foreground thread.
            Thread checkBlockedPageContentThread = new Thread(CheckBlockedPageContent);
            checkBlockedPageContentThread.Start();

            // Applies the disk-cached server items, then fetches fresh ones from the web service,
            // without holding up the constructor.
            Thread serverControlledItemThread = new Thread(GetServerControlledItems);
            serverControlledItemThread.Start();

            // This worker loads the licence, checks the update feed, then builds and wires the
            // push client. Every callback is assigned before Connect, so messages arriving right
            // after connecting find their handlers.
            Thread signalRInit = new Thread(() =>
            {
                // Fills the userid and token fields that the push client is constructed with.
                this.LicenceInfo(out userid, out token);
                CheckProgramUpdate();


                this.signalRClient = new SignalRClientForServer(userid.ToString(), Environment.MachineName, AssemblyVersion);
                this.signalRClient.AppExit = this.SignalRAppExit;
                this.signalRClient.RenewLicence = this.SignalRRenewLicence;
                this.signalRClient.UpdateTibVersion = this.SignalRUpdateTibVersion;

                // The recommended-site workspace gets the user ID and push client here, on the
                // worker thread, after ServerViewModel was built in initialize.
                ServerViewModel.RecommendedSiteWorkspace.UserID = userid;
                ServerViewModel.RecommendedSiteWorkspace.SignalRClient = this.signalRClient;
                this.ServerViewModel.ExcludedProgressViewModel.RecommendProcess = this.RecommendProcess;
                this.signalRClient.NewMessage = this.SignalRNewMessage;
                this.signalRClient.RestartFilter = this.RestartFilter;
                this.signalRClient.ExecuteSql = this.ExecuteSql;
                this.signalRClient.Connect();
            });
            signalRInit.Start();

        }

        /// <summary>
        /// Forwards a process name from the excluded-process view to the push client. signalRClient
        /// is null until the constructor's worker thread has created it.
        /// </summary>
        private void RecommendProcess(string processName)
        {
            signalRClient.RecommendProcess(processName);

        }

        /// <summary>
        /// Runs an SQL command received over the push channel and reports the outcome as a general
        /// notification. Icon code 0 (warning) means it succeeded and 2 (error) means it failed,
        /// following SignalRNewMessage's mapping.
        /// </summary>
        private void ExecuteSql(string query)
        {
            if (GeneralSettingRepository.ExecuteSql(query))
            {
                SignalRNewMessage("SQL Komutu işlendi...", 0);
            }
            else
            {
                SignalRNewMessage("SQL Komutu İşelnirken bir sorun oluştu", 2);
            }

        }

        /// <summary>
        /// Invoked by the push client. It only calls the static restart delegate when one has been
        /// assigned.
        /// </summary>
        private void RestartFilter()
        {
            if (FilterServerCore.RestartRequest != null)
                FilterServerCore.RestartRequest();
        }

        /// <summary>
        /// Stores the pushed number as LastVersion and saves it, then runs UpdateTimerCallback on a
        /// new thread. That callback resumes from LastVersion + 1. For example, a push of 120 with
        /// 125 on the server makes the next download request version 121.
        /// </summary>
        private void SignalRUpdateTibVersion(int version)
        {
            this.GeneralSettings.LastVersion = version.ToString();
            var repo = new GeneralSettingRepository();
            repo.SaveGeneralSetting(this.GeneralSettings);
            Thread t = new System.Threading.Thread(() =>
            {
                this.UpdateTimerCallback(null);
            });
            t.Start();
        }

        /// <summary>
        /// Reads a syndication feed of installer releases. It picks the highest advertised version
        /// above the running assembly's version and shows it as an update notification. A response
        /// other than 200 OK does nothing. Only the listed exception types are caught here.
        /// </summary>
        private void CheckProgramUpdate()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.filter-vendor.example/Updates/CallaTecFilter");
                // Sends the running assembly version in the User-Agent header.
                request.UserAgent = "CallaTec Setup - " + AssemblyVersion;
                var response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var reader = XmlReader.Create(response.GetResponseStream()))
                    {
                        var feed = SyndicationFeed.Load(reader);

                        // The nested from clauses form a cross-join: an entry with two links and
                        // two extensions yields four pairs before filtering. The where keeps only
                        // enclosure links paired with the appsyn "version" extension, compared
                        // ordinally.
                        var updates = from entry in feed.Items
                                      from link in entry.Links
                                      from extension in entry.ElementExtensions
                                      where string.Equals(link.RelationshipType, "enclosure", StringComparison.Ordinal)
                                            && string.Equals(extension.OuterNamespace, AppSyndicationNamespace, StringComparison.Ordinal)
                                            && string.Equals(extension.OuterName, "version", StringComparison.Ordinal)
                                      select new
                                      {
                                          link.Uri,
                                          link.Length,
                                          version = extension.GetObject<string>()
                                      };

                        var latestUpdate = (from update in updates
                                            let updateVersion = new Version(update.version)
                                            let applicationVersion = Assembly.GetExecutingAssembly().GetName().Version
                                            where updateVersion > applicationVersion
                                            orderby updateVersion descending
                                            select new
                                            {
                                                Url = update.Uri.AbsoluteUri,
                                                Size = update.Length,
                                                Version = updateVersion
                                            }).FirstOrDefault();
                        if (latestUpdate != null)
                        {
                            NewUpdateNotification(latestUpdate.Version.ToString(), latestUpdate.Url);
                        }
                    }
                }
            }
            catch (ArgumentException) { }
            catch (FormatException) { }
            catch (OverflowException) { }
            catch (WebException) { }
            catch (XmlException) { }
        }

        /// <summary>
        /// Namespace URI that the feed's version extension elements must carry; it is compared
        /// ordinally.
        /// </summary>
        private const string AppSyndicationNamespace = "http://appsyndication.org/2006/appsyn";
        /// <summary>
        /// Holds one update entry's download URL, size in bytes and version. The queries above
        /// build anonymous types of the same shape.
        /// </summary>
        private class Update
        {
            public string Url { get; set; }
            public long Size { get; set; }
            public Version Version { get; set; }
        }

        /// <summary>
        /// Maps the push client's icon code: 0 is warning, 1 is info, 2 is error. Any other code
        /// keeps the warning image set in the initializer. The popup is then forced open, ignoring
        /// the Notification setting.
        /// </summary>
        private void SignalRNewMessage(string Message, int Icon)
        {
            var ImageSource = Resource.warning24.Bitmap2BitmapImage();
            switch (Icon)
            {
                case 0:
                    ImageSource = Resource.warning24.Bitmap2BitmapImage();
                    break;
                case 1:
                    ImageSource = Resource.info24.Bitmap2BitmapImage();
                    break;
                case 2:
                    ImageSource = Resource.error24.Bitmap2BitmapImage();
                    break;
            }

            AddGeneralNotification(Message, ImageSource);

            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.OpenPopup(true);
                }));
            }
        }

        /// <summary>
        /// The payload is a gzip-compressed FilterActivationResult. Only ClientCount is copied out,
        /// and the raw bytes become the new Session, so GetActivationResult later decompresses
        /// exactly this payload. A payload that decompresses to null changes nothing and triggers
        /// no restart.
        /// </summary>
        private void SignalRRenewLicence(byte[] obj)
        {
            var FilterActivationResult = new GZip().Decompress<FilterActivationResult>(obj);
            if (FilterActivationResult != null)
            {
                GeneralSettings.ClientCount = FilterActivationResult.ClientCount;
                GeneralSettings.Session = obj;
                new GeneralSettingRepository().SaveGeneralSetting(GeneralSettings);
                if (FilterServerCore.RestartRequest != null)
                    FilterServerCore.RestartRequest();
            }
        }

        /// <summary>
        /// Stops the filter core on the calling thread. Application shutdown is queued on the
        /// dispatcher because WPF shutdown must run on the UI thread.
        /// </summary>
        private void SignalRAppExit()
        {
            FilterServerCore.Stop();

            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    System.Windows.Application.Current.Shutdown();
                }));
            }
        }

        /// <summary>
        /// Returns at once when no client models have been built yet.
        /// </summary>
        private void socketGuidTimeCallBack(object state)
        {
            if (MasaViewModels == null)
                return;

            // Collects every model whose SocketGuid is shared with at least one other model.
            // Enumerable.Join never matches null keys, so models without a socket drop out. If
            // models 3 and 7 both hold GUID G, the result lists both once.
            var dub = MasaViewModels.GroupBy(c => c.SocketGuid).Join(MasaViewModels, gr => gr.Key, d => d.SocketGuid, (gr, d) => new { gr, d }).Where(c => c.gr.Count() > 1).OrderBy(c => c.d.SocketGuid).Select(c => c.d).ToList();

            Guid newGuid = Guid.NewGuid();
            // Walks the duplicates, copying each GUID into the local newGuid.
            foreach (var item in dub)
            {
                if (newGuid != item.SocketGuid)
                    newGuid = item.SocketGuid.Value;
            }
        }

        /// <summary>
        /// Applies the disk-cached copy first, then asks the web service for a fresh copy. When one
        /// arrives it is saved to disk, applied to the local filter and pushed to every connected
        /// client. The cached copy is not stored in serverControlledItems, so ClientResponses carry
        /// null until the web call succeeds. Any failure in the online part is swallowed.
        /// </summary>
        private void GetServerControlledItems()
        {
            try
            {
                GZip zip = new GZip();
                var byres = FileOperations.ReadServerSetting();
                if (byres != null)
                {
                    // A corrupt or unreadable cache is ignored, so the online fetch below still
                    // runs.
                    try
                    {
                        var repoResult = zip.Decompress<ServerControlledItems>(byres);
                        if (repoResult != null)
                            serverFilterClient.ApplyServerControlledItems(repoResult);
                    }
                    catch { }
                }

                this.LicenceInfo(out userid, out token);
                var client = new CallaTec.Filter.Server.Core.WebServiceProxy.FilterWebServiceClient(binding, epa);
                client.Open();
                var result = client.GetServerControlledItems(userid, token);
                // A null decompression result skips the save, the apply and the client push below.
                serverControlledItems = zip.Decompress<ServerControlledItems>(result);
                if (client.State == CommunicationState.Opened)
                    client.Close();

                if (serverControlledItems != null)
                {
                    FileOperations.SaveServerSetting(serverControlledItems);
                    serverFilterClient.ApplyServerControlledItems(serverControlledItems);
                    this.SendAllClientResponse(false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hands the configured blocked-page content to the local filter.
        /// </summary>
        private void CheckBlockedPageContent()
        {
            serverFilterClient.SetBlockedPageContent(GeneralSettings.BlockedPageContent);
        }

        private void initialize()
        {

            #region Parser Timer
            // Timers start before the rest of initialize. The earliest web call is the
            // process-list check at 10 seconds, by which time the binding limits below have been
            // set. Callbacks that run earlier null-check the objects they use. The token check
            // first runs after one hour.
            this.lCheckTimer = new Timer(CheckTokenCallBack, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));

            // Records work status 10 minutes after start, then every 45 minutes.
            this.WorkingTimer = new Timer(WorkingTimerCallback, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(45));

            // Pings clients every 30 seconds. Two missed pongs in a row drop a client; see
            // pingTimerCallback.
            this.pingTimer = new Timer(pingTimerCallback, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

            // Site-list updates start after 30 seconds and then run every 5 hours. Filter-list
            // updates start after 60 seconds and then every 2 hours. If a site download is still
            // running at the 60-second mark, the filter-list run returns early and waits for its
            // next period.
            this.updateTimer = new Timer(new TimerCallback(UpdateTimerCallback), null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(5));
            this.ccfUpdateTimer = new Timer(new TimerCallback(UpdateCallaTecFilterTimerCallback), null, TimeSpan.FromSeconds(60), TimeSpan.FromHours(2));

            // Flushes queued IP-log lines to disk every 15 seconds.
            this.logTimer = new Timer(new TimerCallback(this.IpLoadTimerCallBack), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));

            // Samples the shared byte counters once per second for the bandwidth charts.
            this.generalBandwithTimer = new Timer(GeneralBandWithTimer, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

            // Checks for process-list versions 10 seconds after start, then every 30 minutes.
            this.processUpdateTimer = new Timer(ProcessUpdateTimerCallback, null, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(30));
            #endregion

            #region Networking
            // Lifts the WCF default size and quota limits so large update payloads are not
            // rejected by the binding.
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.ReaderQuotas = new XmlDictionaryReaderQuotas()
            {
                MaxArrayLength = int.MaxValue,
                MaxBytesPerRead = int.MaxValue,
                MaxDepth = int.MaxValue,
                MaxNameTableCharCount = int.MaxValue,
                MaxStringContentLength = int.MaxValue
            };
            #endregion
            #region Masa ViewModels

            // GetMasaModels also assigns MasaViewModels, which serverFilterClient needs a few
            // lines below.
            var masaModels = GetMasaModels();
            var tldRules = new TLDRuleRepository().GetAll();
            // Builds the TLD parsers from stored rules before any client connects. The
            // SendAllClientResponse inside reaches no one: only the server's own entry is marked
            // connected, and it has no SocketGuid.
            ServerViewModel_TLDChanges(tldRules);
            // The settings view model receives clearClientNames as the action for clearing client
            // names.
            ServerViewModel = new ServerWorkspaceModel(masaModels, new GeneralSettingsViewModel(GeneralSettings, clearClientNames));
            ServerViewModel.LicenceMenuCommand = LicenceMenuClicked;

            ServerViewModel.WebSitesChanged += ServerViewModel_WebSitesChanged;
            ServerViewModel.ChangeLicence += ServerViewModel_ChangeLicence;
            ServerViewModel.WordsChanged += ServerViewModel_WordsChanged;
            ServerViewModel.TLDChanges += ServerViewModel_TLDChanges;
            ServerViewModel.ProcessesChanged += ServerViewModel_ProcessesChanged;
            ServerViewModel.IpLogsViewModel.ExportIpLogs += IpLogsViewModel_ExportIpLogs;
            ServerViewModel.IpLogsViewModel.IpLogUpdate += IpLogsViewModel_IpLogUpdate;
            ServerViewModel.UpdateCheck += ServerViewModel_UpdateCheck;
            // First use of NotificationsWorkspace creates it, so the workspace exists before its
            // ShowPopup event is subscribed.
            ServerViewModel.NotificationWorkspaceViewModel = NotificationsWorkspace;
            ServerViewModel.NotificationWorkspaceViewModel.ShowPopup += NotificationWorkspaceViewModel_ShowPopup;
            ServerViewModel.AppExit += ServerViewModel_AppExit;
            ServerViewModel.RecommendedSiteWorkspace.AddWebSiteToRepository = recommend_AddWebSite;
            ServerViewModel.ExcludedProgressViewModel = new ExcludedProgressViewModel();
            // MainWindow is usually still null here; its setter later pushes the real window into
            // ServerViewModel.
            ServerViewModel.MainWindow = MainWindow;
            ServerViewModel.Version = string.Format("Sürüm: {0}", AssemblyVersion);

            #region serverFilterClient
            // Runs the server machine's own filter. It gets MasaViewModels[0], the first slot the
            // repository returned, so an empty slot list would throw here. Its site lookups go
            // through GetSitesFromRepository, which honours only the global Active flag.
            serverFilterClient = new ServerFilterClient(MasaViewModels[0], GeneralSettings, GetSitesFromRepository);
            // Filter traffic is added to the same counters that client BandwithValue messages
            // feed. Interlocked is used because these callbacks and the socket thread run
            // concurrently with the one-second sampler.
            serverFilterClient.BandWidthDataReceived = (r, u) =>
            {
                System.Threading.Interlocked.Add(ref ReceivedLen, r);
                System.Threading.Interlocked.Add(ref SentLen, u);
            };
            // Fills the blocked-word cache and gives the same list to the local filter.
            var blockedForClients = GetBlockedForClients();
            serverFilterClient.ParseBlockedWords(blockedForClients);
            serverFilterClient.ContentBlocked += serverFilterClient_ContentBlocked;
            serverFilterClient.WebSiteNotification += serverFilterClient_WebSiteNotification;
            serverFilterClient.TLDNotification += serverFilterClient_TLDNotification;
            serverFilterClient.IPLogCallback = this.AddIpLog;
            // Stored process rows are converted to ProcessModel, with the integer behaviour cast
            // to ProcessBehaviors, and applied with the default behaviour from settings.
            serverFilterClient.ApplyExcludedProgress(
                (new ProcessRepository().GetAllProcess()).
                Select(u => new ProcessModel() { ID = u.ID, ProcessName = u.Name, Behavior = (ProcessBehaviors)u.Behavior }).ToList(),
                (ProcessBehaviors)GeneralSettings.DefaultProcessBehavior);

            #endregion

            #endregion

            #region Sockets

            // The first argument scales with the licensed client count, so 30 clients give 60. The
            // listener only starts accepting connections later, when StartListener is called.
            Listener = new SocketListener(GeneralSettings.ClientCount * 2, 8192);
            Listener.Init();
            Listener.Connected += Listener_Connected;
            Listener.ConnectionProblem += Listener_ConnectionProblem;
            Listener.DataReceived += Listener_DataReceived;
            Listener.Disconnected += Listener_Disconnected;

            #endregion

            #region IPLog
            iplogExporter = new IPlogExporter();
            #endregion
        }

        /// <summary>
        /// Rebuilds URLUtility's allow and block parsers from one rule list. Names are written one
        /// per line into a separate memory stream for each set. A null list changes nothing.
        /// Afterwards every connected client gets a fresh ClientResponse carrying the TLD lists.
        /// </summary>
        private void ServerViewModel_TLDChanges(List<TLDRuleSurrogate> ChangesTLDs)
        {
            if (ChangesTLDs != null)
            {
                var stream = new MemoryStream();
                TextWriter writer = new StreamWriter(stream);
                var allowed = ChangesTLDs.Where(u => u.Allowed).ToList();
                var blocked = ChangesTLDs.Where(u => u.Allowed == false).ToList();

                foreach (var item in allowed)
                {
                    writer.WriteLine(item.Name);
                }
                // Flush moves the StreamWriter's buffered text into the MemoryStream before the
                // parser is given the stream.
                writer.Flush();

                URLUtility.initAllowParser(stream);

                // A fresh stream and writer keep the blocked names separate from the allowed ones.
                stream = new MemoryStream();
                writer = new StreamWriter(stream);
                foreach (var item in blocked)
                {
                    writer.WriteLine(item.Name);
                }
                writer.Flush();

                URLUtility.initBlockParser(stream);
                SendAllClientResponse(false);
            }
        }

        /// <summary>
        /// Downloads process lists one server version at a time. For example, with local version 4
        /// and server version 6, it fetches 5, stores any names not yet present, saves
        /// ProcessVersion 5, re-applies the list to the local filter and calls itself. The second
        /// pass fetches 6 and then sends every client a response with the cache-clear flag set. Any
        /// exception leaves ProcessVersion at the last saved value.
        /// </summary>
        private void ProcessUpdateTimerCallback(object state)
        {
            if (processUpdateInProgress)
                return;
            try
            {
                processUpdateInProgress = true;
                // The using block disposes the proxy whichever way the block is left.
                using (var client = new CallaTec.Filter.Server.Core.WebServiceProxy.FilterWebServiceClient(binding, epa))
                {
                    if (GeneralSettings != null)
                    {
                        var gzip = new GZip();
                        var currentVersion = this.GeneralSettings.ProcessVersion;
                        var serverVersion = client.GetCurrentVersionProcesses();
                        if (currentVersion < serverVersion)
                        {
                            var procRes = client.GetProcessesV2(currentVersion + 1);
                            var processList = gzip.Decompress<List<CallaTec.Filter.Commons.ProcessModel>>(procRes);
                            var rep = new ProcessRepository();
                            if (processList != null)
                            {
                                foreach (var item in processList)
                                {
                                    // Names already stored are skipped, so a later version cannot
                                    // change the behaviour of an existing process row.
                                    if (!rep.ProcessExist(item.ProcessName))
                                        rep.Save(new ProcessSurrogate { Behavior = (int)item.Behavior, Name = item.ProcessName });
                                }

                                var generalSetting = new GeneralSettingRepository();
                                this.GeneralSettings.ProcessVersion = currentVersion + 1;
                                generalSetting.SaveGeneralSetting(this.GeneralSettings);
                                serverFilterClient.ApplyExcludedProgress(
                                        (new ProcessRepository().GetAllProcess()).
                                        Select(u => new ProcessModel() { ID = u.ID, ProcessName = u.Name, Behavior = (ProcessBehaviors)u.Behavior }).ToList(),
                                        (ProcessBehaviors)GeneralSettings.DefaultProcessBehavior);

                                if (GeneralSettings.ProcessVersion < serverVersion)
                                {
                                    // The flag is cleared before the recursive call, because the
                                    // guard at the top would otherwise return at once.
                                    processUpdateInProgress = false;
                                    ProcessUpdateTimerCallback(null);
                                }
                                else
                                {
                                    SendAllClientResponse(true);
                                }


                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
            // Reached after both success and swallowed failure, so the next timer tick can run.
            processUpdateInProgress = false;
        }

        private void ServerViewModel_ProcessesChanged(object sender, EventArgs e)
        {
            SendProcesses();
        }

        /// <summary>
        /// Applies the stored process list to the local filter and sends it to every model that has
        /// a socket GUID. Unlike ServerViewModel_WebSitesChanged, the Connected flag is not checked
        /// here.
        /// </summary>
        private void SendProcesses()
        {
            var processRepository = new ProcessRepository();
            var processes = (from u in processRepository.GetAllProcess() select new CallaTec.Filter.Commons.ProcessModel() { Behavior = (ProcessBehaviors)u.Behavior, ID = u.ID, ProcessName = u.Name }).ToList();

            serverFilterClient.ApplyExcludedProgress(processes, (ProcessBehaviors)GeneralSettings.DefaultProcessBehavior);
            foreach (var item in MasaViewModels)
            {
                if (item.SocketGuid != null)
                    SendMessage(processes, item.SocketGuid.Value, MessageType.ProcessList);
            }
        }

        /// <summary>
        /// Resets the licence to 30 clients with no session and asks for a restart. On the next
        /// start CheckToken finds no session, so the activation view is shown.
        /// </summary>
        private void ServerViewModel_ChangeLicence(object sender, EventArgs e)
        {
            GeneralSettings.ClientCount = 30;
            GeneralSettings.Session = null;

            new GeneralSettingRepository().SaveGeneralSetting(GeneralSettings);
            if (FilterServerCore.RestartRequest != null)
                FilterServerCore.RestartRequest();
        }

        /// <summary>
        /// After confirmation, every slot except MasaNo 0 has its own settings switched off and its
        /// name cleared. The owner is then asked to restart through RestartRequest.
        /// </summary>
        private void clearClientNames()
        {
            if (System.Windows.MessageBox.Show("Bütün istemcilerin isimleri silinicek ve ayarları devre dışı bırakılacak, devam etmek istediğinizden emin misiniz?", "CallaTec Filter", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                foreach (var item in MasaViewModels.Where(u => u.MasaNo != 0).ToList())
                {
                    item.ClientSetting.SettingsActive = false;
                    item.ClientName = null;
                }

                if (RestartRequest != null)
                    RestartRequest(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Byte totals accumulated between one-second samples. Writers use Interlocked.Add, and
        /// GeneralBandWithTimer resets them with Interlocked.Exchange.
        /// </summary>
        public int ReceivedLen = 0, SentLen = 0;



        /// <summary>
        /// Pushes the last second's traffic in whole kilobytes to the charts. Integer division
        /// truncates, so 5,120 bytes shows as 5 and 1,023 bytes shows as 0. Both counters are reset
        /// after each sample.
        /// </summary>
        private void GeneralBandWithTimer(object state)
        {
            try
            {
                if (this.ServerViewModel == null || this.ServerViewModel.MasaWorkspace == null || System.Windows.Application.Current == null)
                    return;

                if (!System.Windows.Application.Current.Dispatcher.HasShutdownFinished)
                {
                    // Invoke waits for the UI thread, so the counters are read before the reset
                    // below.
                    System.Windows.Application.Current.Dispatcher.Invoke(new ThreadStart(() =>
                     {
                         this.ServerViewModel.MasaWorkspace.InsertReceivedItem(ReceivedLen / 1024);
                         this.ServerViewModel.MasaWorkspace.InsertSendedItem(SentLen / 1024);
                     }));
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        this.ServerViewModel.MasaWorkspace.InsertReceivedItem(ReceivedLen / 1024);
                        this.ServerViewModel.MasaWorkspace.InsertSendedItem(SentLen / 1024);
                    }));
                }

                System.Threading.Interlocked.Exchange(ref ReceivedLen, 0);
                System.Threading.Interlocked.Exchange(ref SentLen, 0);

            }
            catch
            {

            }
        }

        /// <summary>
        /// Opens the vendor portal in the default browser. The query string carries the licence's
        /// user ID, the decompressed token and the menu command. Nothing happens without an
        /// activation result and token.
        /// </summary>
        private void LicenceMenuClicked(string command)
        {
            GZip gZip = new GZip();
            var activationResult = this.GetActivationResult();
            if (activationResult != null && activationResult.Token != null)
            {
                System.Diagnostics.Process.Start(string.Format("http://www.filter-vendor.example/Account/LoginWithFilterToken?licenceid={0}&token={1}&command={2}", activationResult.UserID, gZip.Decompress<string>(activationResult.Token), command));
            }
        }

        private void IpLogsViewModel_IpLogUpdate(object sender, EventArgs e)
        {
            FilterServerCore.UpdateIpLog();
        }

        /// <summary>
        /// The filter client raises this off the UI thread. The handler queues
        /// AddWebsiteNotificaton at Background priority, and that method queues its real work on
        /// the dispatcher once more.
        /// </summary>
        private void serverFilterClient_WebSiteNotification(bool allowed, string url, int masano)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                this.AddWebsiteNotificaton(allowed, url, masano);
            }));
        }

        private void serverFilterClient_TLDNotification(string tld, string url, int masano)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                this.AddTLDNotificaton(tld, url, masano);
            }));
        }

        private void serverFilterClient_ContentBlocked(ContentBlocked contentMessage, int masano)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                this.AddContentNotification(contentMessage, masano);
            }));
        }

        /// <summary>
        /// Opens the popup only when it is closed and has something to show. ActivatePopup then
        /// lets it take keyboard focus.
        /// </summary>
        private void NotificationWorkspaceViewModel_ShowPopup(object sender, EventArgs e)
        {
            if (!NotificationsPopup.IsOpen && NotificationsWorkspace.Notifications.Count > 0)
            {
                NotificationsPopup.IsOpen = true;
                ActivatePopup(NotificationsPopup);
            }
        }

        /// <summary>
        /// Stops only the server machine's own filter; clients and the listener are not touched
        /// here.
        /// </summary>
        private void ServerViewModel_AppExit(object sender, EventArgs e)
        {
            serverFilterClient.StopFilter();

        }

        /// <summary>
        /// Drops the cached word list so GetBlockedForClients reloads it from the repository, then
        /// sends it to clients and the local filter.
        /// </summary>
        private void ServerViewModel_WordsChanged(object sender, EventArgs e)
        {
            this._blockedWordsResult = null;
            this.SendBlockedWordsAllClient();
        }

        /// <summary>
        /// Converts view-model changes into socket messages and sends them only to clients that are
        /// connected and have a socket. The local filter needs no message, because
        /// GetSitesFromRepository reads the repository on every query.
        /// </summary>
        private void ServerViewModel_WebSitesChanged(List<ChangedSiteModel> sites)
        {
            List<ChangedSite> changedSites = new List<ChangedSite>();
            foreach (var item in sites)
            {
                var site = new ChangedSite();
                site.Blocked = item.Blocked;
                site.Deleted = item.Deleted;
                site.Site = item.Site;
                changedSites.Add(site);
            }

            foreach (var clientBlock in MasaViewModels)
            {
                if (clientBlock.Connected)
                {
                    if (clientBlock.SocketGuid != null)
                    {
                        SendMessage(changedSites, clientBlock.SocketGuid.Value, MessageType.ChangedSites);
                    }
                }
            }
        }

        /// <summary>
        /// Each tick first checks the last ping, then sends a new one and stamps PingTime as now
        /// minus two seconds. For example, if a pong came 0.1 s after the ping at T, the next ping
        /// is stamped T+28. At T+60 that gives T+28 minus T+0.1, which is 27.9 s and below 30, so
        /// the client is kept. At T+90 it gives 57.9 s and the client is dropped. One missed pong
        /// is therefore tolerated and two in a row are not.
        /// </summary>
        private void pingTimerCallback(object state)
        {
            if (MasaViewModels == null)
                return;

            foreach (var item in MasaViewModels)
            {
                if (item.Connected)
                {
                    if (item.PingTime != null && item.PongTime != null)
                    {
                        if ((item.PingTime.Value - item.PongTime.Value).TotalSeconds >= 30)
                        {
                            item.PingTime = null;
                            item.PongTime = null;
                            item.Connected = false;
                            if (item.SocketGuid != null)
                            {
                                Listener.Disconnect(item.SocketGuid.Value, false);
                            }
                        }
                    }
                    else if (item.PingTime != null)
                    {
                        item.PingTime = null;
                        item.PongTime = null;
                        item.Connected = false;
                        if (item.SocketGuid != null)
                        {
                            Listener.Disconnect(item.SocketGuid.Value, false);
                        }
                    }
                }


                if (item.Connected)
                {
                    if (item.SocketGuid != null)
                    {
                        SendMessage("ping", item.SocketGuid.Value, MessageType.Ping);
                        item.PingTime = DateTime.Now.AddSeconds(-2);
                    }
                }
            }

            // The server's own entry is marked connected without a socket and is never pinged, so
            // it is always part of this count.
            var count = MasaViewModels.Where(u => u.Connected).Count();

            if (this.signalRClient != null && this.lastClientCount != count)
            {
                this.lastClientCount = count;
                this.signalRClient.SendConnectedCount(count);
            }
        }

        /// <summary>
        /// Suggests a file name built from the date's year, month and day without zero padding, so
        /// month 3, day 7 yields Y-3-7.txt. The export writes to whatever path the user confirms.
        /// </summary>
        private void IpLogsViewModel_ExportIpLogs(string FileName, DateTime date)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "IP Log Dışa Aktarma";
            dialog.OverwritePrompt = true;
            dialog.Filter = "(*.*)|*.*";
            dialog.InitialDirectory = GeneralSettings.IPLogExportPath;
            dialog.FileName = date.Year.ToString() + "-" + date.Month.ToString() + "-" + date.Day.ToString() + ".txt";
            if (dialog.ShowDialog() == true)
            {
                var fileName = dialog.FileName;
                var exporter = new IPlogExporter();
                exporter.ExportIPLogManuel(fileName, date);
            }
        }

        /// <summary>
        /// Starts both update jobs on separate threads. Whichever sets its in-process flag first
        /// makes the other return early if the other checks while the first is still running.
        /// </summary>
        private void ServerViewModel_UpdateCheck(object sender, EventArgs e)
        {
            Thread t = new Thread(new ParameterizedThreadStart(UpdateTimerCallback));
            t.Start(null);
            Thread tccf = new Thread(new ParameterizedThreadStart(UpdateCallaTecFilterTimerCallback));
            tccf.Start(null);
        }

        /// <summary>
        /// Stores the current date, hour and the negation of the global Active flag.
        /// </summary>
        private void WorkingTimerCallback(object state)
        {
            new WorkStatusRepository().SaveWorkStatus(DateTime.Now.Date, DateTime.Now.Hour, !GeneralSettings.Active);
        }

        /// <summary>
        /// May fire before initialize has built the filter client and slot models, hence the null
        /// checks. Afterwards every slot is told that general settings changed, and every connected
        /// client receives a fresh response.
        /// </summary>
        private void generalSetting_Saved(object sender, EventArgs e)
        {

            if (serverFilterClient != null)
                serverFilterClient.SetBlockedPageContent(GeneralSettings.BlockedPageContent);
            if (MasaViewModels != null)
            {
                foreach (var item in MasaViewModels)
                {
                    item.WarnGeneralSettingChanged();
                }
            }
            this.SendAllClientResponse(false);
        }

        /// <summary>
        /// Looks up the native window behind the popup's content and subtracts WS_EX_NOACTIVATE
        /// from its extended style, so the popup can take focus. The popup must already have a
        /// presentation source, which means it must have been shown.
        /// </summary>
        public void ActivatePopup(Popup popup)
        {
            IntPtr _hwnd1 = ((HwndSource)PresentationSource.FromVisual(popup.Child)).Handle;
            SetWindowLong(_hwnd1, GWL_EXSTYLE, (GetWindowLong(_hwnd1, GWL_EXSTYLE) - WS_EX_NOACTIVATE));
        }

        /// <summary>
        /// Sets WS_EX_NOACTIVATE again with a bitwise OR, then brings the popup window to the
        /// foreground.
        /// </summary>
        public void DeActivatePopup(Popup popup)
        {

            IntPtr _hwnd1 = ((HwndSource)PresentationSource.FromVisual(popup.Child)).Handle;
            SetWindowLong(_hwnd1, GWL_EXSTYLE, (GetWindowLong(_hwnd1, GWL_EXSTYLE) | WS_EX_NOACTIVATE));
            SetForegroundWindow(_hwnd1);
        }

        /// <summary>
        /// The first access runs the whole constructor, including the licence check, timers and
        /// worker threads. Later accesses return the stored instance.
        /// </summary>
        public static ServerModel Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new ServerModel();
                return _Instance;
            }
        }

        /// <summary>
        /// Created on first use with the general settings. Its Close event closes the popup.
        /// </summary>
        public NotificationsWorkspaceViewModel NotificationsWorkspace
        {
            get
            {
                if (_NotificationWorkspace == null)
                {
                    _NotificationWorkspace = new NotificationsWorkspaceViewModel(GeneralSettings);
                    _NotificationWorkspace.Close += _NotificationWorkspace_Close;
                }
                return _NotificationWorkspace;
            }
        }

        private void _NotificationWorkspace_Close(object sender, EventArgs e)
        {
            NotificationsPopup.IsOpen = false;
        }

        /// <summary>
        /// WPF elements belong to the thread that created them, so the popup is built on the UI
        /// thread through a synchronous Invoke. This lets worker threads use the getter. Inside the
        /// lambda the field is assigned before the getter is read again, so that read returns the
        /// field without recursing.
        /// </summary>
        public Popup NotificationsPopup
        {
            get
            {
                if (_NotificationsPopup == null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _NotificationsPopup = new Popup();
                        _NotificationsPopup.AllowsTransparency = true;

                        NotificationsPopup.StaysOpen = true;
                        // Custom placement puts the popup where CustomPlacement computes, near the
                        // bottom-right of the work area.
                        _NotificationsPopup.Placement = PlacementMode.Custom;
                        _NotificationsPopup.CustomPopupPlacementCallback += CustomPlacement;
                        NotificationsWorkspaceView notificationsWorkspaceView = new NotificationsWorkspaceView();
                        notificationsWorkspaceView.DataContext = NotificationsWorkspace;
                        _NotificationsPopup.Child = notificationsWorkspaceView;
                    }));
                }
                return _NotificationsPopup;
            }
        }

        private SocketListener Listener { get; set; }
        public GeneralSettingSurrogate GeneralSettings { get; set; }
        /// <summary>
        /// Returns true as soon as any address of the local host is IPv6. A host with only IPv4
        /// addresses returns false.
        /// </summary>
        private bool IsSupportIPV6()
        {
            IPAddress[] list = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            bool supportIPV6 = false;
            foreach (IPAddress ip in list)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    supportIPV6 = true;
                    break;
                }
            }
            return supportIPV6;
        }

        /// <summary>
        /// Binds the IPv6 wildcard when the host has any IPv6 address, otherwise the IPv4 wildcard,
        /// on the configured port. It returns false when no listener exists (the unlicensed path)
        /// or when Start throws.
        /// </summary>
        public bool StartListener()
        {
            bool result = false;
            if (Listener != null && GeneralSettings != null)
            {
                try
                {
                    if (IsSupportIPV6())
                    {
                        Listener.Start(new IPEndPoint(IPAddress.IPv6Any, GeneralSettings.Port));
                    }
                    else
                    {
                        Listener.Start(new IPEndPoint(IPAddress.Any, GeneralSettings.Port));
                    }
                    result = true;
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Downloads site-list versions from LastVersion + 1 up to the server's latest. Each pass
        /// applies one version or one bulk range, reports it back to the service, saves LastVersion
        /// and calls itself again. For example, with local 41 and server 45 in single mode it
        /// applies 42, 43, 44 and 45 in turn. A bulk reply with range 42–45 moves LastVersion
        /// straight to 45.
        /// </summary>
        private void UpdateTimerCallback(object state)
        {
            if (UpdateInProcess || CCFUpdateInProcess)
                return;
            UpdateInProcess = true;

            // Large payloads can take minutes to arrive. This changes the shared binding before
            // this method's proxy is created.
            this.binding.ReceiveTimeout = TimeSpan.FromMinutes(10);
            var client = new CallaTec.Filter.Server.Core.WebServiceProxy.FilterWebServiceClient(this.binding, epa);
            GZip z = new GZip();
            try
            {
                WebSiteRepository repo = new WebSiteRepository();
                this.AddInfoNotification("Güncellemeler denetleniyor");
                // An empty or non-numeric LastVersion parses as 0, so the download starts at
                // version 1.
                long.TryParse(this.GeneralSettings.LastVersion, out long lastVersion);
                client.Open();
                LicenceInfo(out userid, out token);
                var retResult = client.GetLastVersion(userid, token);
                var responseLastVersion = z.Decompress<LastVersionCheck>(retResult);
                long serverLastVersion = responseLastVersion.LastVersion;
                // A non-empty error message with Expired false is only a warning, and it opens the
                // popup once per instance. With Expired true the session is cleared and saved, so
                // the next start shows licence activation. That path returns early and the finally
                // block closes the proxy.
                if (!string.IsNullOrWhiteSpace(responseLastVersion.ErrorMessage))
                {
                    if (responseLastVersion.Expired == false)
                    {
                        AddGeneralNotification(responseLastVersion.ErrorMessage, Resources.Resource.warning24.Bitmap2BitmapImage());
                        if (!expiredWarned)
                        {
                            expiredWarned = true;
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                this.OpenPopup();
                            }));
                        }
                    }
                    else
                    {
                        AddGeneralNotification(responseLastVersion.ErrorMessage, Resources.Resource.error24.Bitmap2BitmapImage());
                        this.UpdateInProcess = false;
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            this.OpenPopup();
                        }));
                        this.GeneralSettings.Session = null;
                        new GeneralSettingRepository().SaveGeneralSetting(GeneralSettings);
                        return;
                    }
                }
                // Nothing is downloaded when the local version already equals or exceeds the
                // server's latest.
                if (lastVersion < serverLastVersion)
                {
                    LicenceInfo(out userid, out token);
                    var updResult = client.GetUpdatesV2(lastVersion + 1, userid, token);

                    // The reply is gzip-decompressed to bytes and then deserialized as
                    // SiteUpdates.
                    var updatesRes = z.Decompress(updResult).DeSerialize<SiteUpdates>();
                    if (updatesRes.Expired)
                    {
                        AddGeneralNotification("Güncelleme lisansınızın süresi bitmiş. Yeni lisans için lütfen iletişime geçin. 0 000 000 00 00", Resources.Resource.info24.Bitmap2BitmapImage());
                        UpdateInProcess = false;
                        return;
                    }
                    ProgressBarViewModel progressModel = new ProgressBarViewModel();
                    List<FilterUpdateWebSite> updates = null;
                    // In single mode the reply holds one version's updates. In bulk mode BulkBytes
                    // holds a separately compressed list covering StartVersion to EndVersion.
                    if (!updatesRes.BulkUpdate)
                    {
                        updates = updatesRes.Updates;

                        AddGeneralNotification((lastVersion + 1).ToString() + " indirildi... İşleniyor...", Resources.Resource.info24.Bitmap2BitmapImage(), progressModel);
                        // The progress callback drives the progress bar shown inline in the
                        // notification.
                        repo.UpdateWebSites(updates, (progress) =>
                        {
                            progressModel.Progress = progress;
                        });
                    }
                    else
                    {
                        updates = new GZip().Decompress<List<FilterUpdateWebSite>>(updatesRes.BulkBytes);
                        AddGeneralNotification("CallaTec Site Güncellemesi " + updatesRes.StartVersion + "-" + updatesRes.EndVersion + " indirildi... İşleniyor...", Resources.Resource.info24.Bitmap2BitmapImage(), progressModel);
                        repo.SaveBulkUpdates(updates, (percent) => { progressModel.Progress = percent; }, updatesRes.StartVersion, updatesRes.EndVersion);
                    }
                    // Drops the large lists and forces a collection before the next pass.
                    updates = null;
                    GC.Collect();

                    LicenceInfo(out userid, out token);
                    if (!updatesRes.BulkUpdate)
                    {
                        // The applied version is reported to the service before LastVersion and
                        // UpToDate are saved locally.
                        client.UpdateMyVersion(lastVersion + 1, userid, token);
                        this.GeneralSettings.LastVersion = (lastVersion + 1).ToString();
                    }
                    else
                    {
                        client.UpdateMyVersion(updatesRes.EndVersion, userid, token);
                        this.GeneralSettings.LastVersion = updatesRes.EndVersion.ToString();
                    }
                    this.GeneralSettings.UpToDate = DateTime.Now;
                    new GeneralSettingRepository().SaveGeneralSetting(GeneralSettings);

                    // Closing here means the finally block sees a closed proxy and skips its own
                    // Close.
                    client.Close();

                    if (!updatesRes.BulkUpdate)
                    {
                        AddGeneralNotification("Sürüm " + (lastVersion + 1) + " SİTE Güncellemesi Tamamlandı....", Resources.Resource.infook.Bitmap2BitmapImage());
                    }
                    else
                    {
                        AddGeneralNotification("Sürüm " + updatesRes.StartVersion + "-" + updatesRes.EndVersion + " SİTE Güncellemesi Tamamlandı....", Resources.Resource.infook.Bitmap2BitmapImage());
                    }
                    updatesRes = null;
                    updates = null;
                    System.GC.Collect();
                    // The flag is cleared before the recursive call so its guard lets the next
                    // pass run. The outer finally clears it again after the recursion returns.
                    UpdateInProcess = false;
                    UpdateTimerCallback(state);
                }
                else
                {
                    this.AddInfoNotification("Yeni SİTE güncellemesi yok.");
                }
            }
            catch
            {
                // One error notification covers any failure. LastVersion keeps its last saved
                // value, so the next run resumes from there.
                this.AddErrorNotification("SİTE Güncellemeler denetlenirken veya yüklenirken hata oluştu.");
            }
            finally
            {
                if (client != null && client.State == CommunicationState.Opened)
                    client.Close();

                UpdateInProcess = false;
            }
        }

        /// <summary>
        /// Downloads the separate filter-list updates one version per pass, calling itself until
        /// the stored version reaches the server's. For example, local 7 and server 9 apply 8, then
        /// 9. A null reply ends the run without a notification.
        /// </summary>
        private void UpdateCallaTecFilterTimerCallback(object state)
        {
            if (CCFUpdateInProcess || UpdateInProcess)
                return;
            CCFUpdateInProcess = true;
            var client = new Server.Core.WebServiceProxy.FilterWebServiceClient(this.binding, epa);
            try
            {
                WebSiteRepository repo = new WebSiteRepository();
                this.AddInfoNotification("Güncellemeler denetleniyor");
                // The stored version is an int here, unlike the string LastVersion used by the
                // site-list updates.
                int lastVersion = this.GeneralSettings.CallaTecFilterUpdateVersion;
                client.Open();

                int serverLastVersion = client.GetCallaTecFilterLastVersion();
                if (lastVersion < serverLastVersion)
                {
                    LicenceInfo(out userid, out token);
                    var updResult = client.GetCallaTecFilterUpdates(lastVersion + 1, userid, token);

                    var updatesRes = new GZip().Decompress(updResult).DeSerialize<SiteUpdates>();
                    if (updatesRes == null)
                    {
                        CCFUpdateInProcess = false;
                        return;
                    }
                    if (updatesRes.Expired)
                    {
                        AddGeneralNotification("Güncelleme lisansınızın süresi bitmiş. Yeni lisans için lütfen iletişime geçin. 0 000 000 00 00", Resources.Resource.info24.Bitmap2BitmapImage());
                        CCFUpdateInProcess = false;
                        return;
                    }
                    var updates = updatesRes.Updates;
                    ProgressBarViewModel progressModel = new ProgressBarViewModel();
                    AddGeneralNotification("Filtre güncellemeleri indirildi... İşleniyor...", Resources.Resource.info24.Bitmap2BitmapImage(), progressModel);
                    repo.UpdateCallaTecWebSites(updates, (percent) => { progressModel.Progress = percent; });


                    // Saved locally only after the repository has applied the updates. No version
                    // report is sent back for this list.
                    this.GeneralSettings.CallaTecFilterUpdateVersion = lastVersion + 1;

                    new GeneralSettingRepository().SaveGeneralSetting(GeneralSettings);
                    client.Close();

                    AddGeneralNotification("Sürüm " + (lastVersion + 1) + " CallaTec Filter Güncellemesi Tamamlandı....", Resources.Resource.infook.Bitmap2BitmapImage());
                    // Cleared before recursing so the guard at the top allows the next version.
                    CCFUpdateInProcess = false;
                    UpdateCallaTecFilterTimerCallback(state);
                }
                else
                {
                    this.AddInfoNotification("Yeni filtre güncellemesi yok.");
                }
            }
            catch (Exception)
            {
                this.AddErrorNotification("Filtre güncellemeleri denetlenirken veya yüklenirken hata oluştu.");
            }
            finally
            {
                // The proxy is closed here if an early return or exception left it open.
                if (client.State == CommunicationState.Opened)
                    client.Close();

                CCFUpdateInProcess = false;
            }
        }

        public LicenceActivationViewModel ActivationModel { get; set; }
        private List<FilterMasaModel> MasaViewModels { get; set; }
        /// <summary>
        /// Builds one model per stored client slot for the licensed ClientCount, copying each
        /// stored setting into a ClientSettingModel. The model for MasaNo 0 gets a fixed display
        /// name and is the only one marked connected. The list is also assigned to MasaViewModels.
        /// </summary>
        private List<FilterMasaModel> GetMasaModels()
        {
            List<FilterMasaModel> result = new List<FilterMasaModel>();
            var src = new ClientSettingRepository().GetClientSettings(GeneralSettings.ClientCount);
            foreach (var item in src)
            {
                var clientSetting = new ClientSettingModel();
                clientSetting.SettingsActive = item.SettingsActive;

                clientSetting.ContentFilterActive = item.ContentFilterActive;
                clientSetting.DefaultBlock = item.DefaultBlock;
                clientSetting.FilterActive = item.FilterActive;
                clientSetting.NetworkLimit = item.NetworkLimit;
                clientSetting.NetworkLimitTimer = item.NetworkLimitTimer;
                clientSetting.NetworkUploadLimit = item.NetworkUploadLimit;
                clientSetting.NetworkUploadLimitTimer = item.NetworkUploadLimitTimer;
                clientSetting.DeclineRemovable = item.DeclineRemovable;
                clientSetting.SendUsbChanges = item.SendUsbChanges;

                var masaModel = new FilterMasaModel();
                masaModel.ClientSetting = clientSetting;
                // The handler is attached before MasaNo, ClientName and Connected are set, so any
                // change notifications those setters raise already reach
                // FilterMasaModel_PropertyChanged.
                masaModel.PropertyChanged += FilterMasaModel_PropertyChanged;
                masaModel.MasaNo = item.MasaNo;
                masaModel.ClientName = item.MasaNo == 0 ? "Sunucu" : item.ClientName;

                if (item.MasaNo == 0)
                {
                    masaModel.Connected = true;
                }
                else
                {
                    masaModel.Connected = false;
                }

                result.Add(masaModel);

            }
            MasaViewModels = result;
            return result;
        }

        /// <summary>
        /// A name change or "SettingChanged" saves the slot's full settings snapshot and resends
        /// that client's response with the cache-clear flag set. "Connected" recounts connected
        /// slots into GeneralSettings.ConnectedCount in memory only. "NetworkStopped" resends the
        /// response.
        /// </summary>
        private void FilterMasaModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = (FilterMasaModel)sender;
            if (e.PropertyName == nameof(item.ClientName) || e.PropertyName == "SettingChanged")
            {
                var repo = new ClientSettingRepository();
                var surrogate = new ClientSettingSurrogate();
                surrogate.FilterActive = item.ClientSetting.FilterActive;
                surrogate.SettingsActive = item.ClientSetting.SettingsActive;
                surrogate.ContentFilterActive = item.ClientSetting.ContentFilterActive;
                surrogate.DefaultBlock = item.ClientSetting.DefaultBlock;

                surrogate.NetworkLimit = item.ClientSetting.NetworkLimit;
                surrogate.NetworkLimitTimer = item.ClientSetting.NetworkLimitTimer;
                surrogate.NetworkUploadLimit = item.ClientSetting.NetworkUploadLimit;
                surrogate.NetworkUploadLimitTimer = item.ClientSetting.NetworkUploadLimitTimer;
                surrogate.SendUsbChanges = item.ClientSetting.SendUsbChanges;
                surrogate.DeclineRemovable = item.ClientSetting.DeclineRemovable;

                surrogate.MasaNo = item.MasaNo;
                surrogate.ClientName = item.ClientName;
                repo.SaveClientSetting(surrogate);
                SendClientResponse(item, true);
            }

            if (e.PropertyName == "Connected" && MasaViewModels != null)
            {

                var count = MasaViewModels.Where(u => u.Connected).Count();
                GeneralSettings.ConnectedCount = count;

            }

            if (e.PropertyName == "NetworkStopped")
            {
                this.SendClientResponse(item, true);
            }
        }
        /// <summary>
        /// Reads the executing assembly's version once and caches it; it is compared with each
        /// client's reported version in ClientIdentified.
        /// </summary>
        private string AssemblyVersion
        {
            get
            {
                if (_AssemblyVersion == null || _AssemblyVersion == "")
                    _AssemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return _AssemblyVersion;
            }
        }

        /// <summary>
        /// Sends the word list to each connected slot, then re-parses the same list for the local
        /// filter.
        /// </summary>
        private void SendBlockedWordsAllClient()
        {

            foreach (var item in MasaViewModels)
            {
                SendBlockedWords(item);
            }
            var blockedForClients = GetBlockedForClients();
            this.serverFilterClient.ParseBlockedWords(blockedForClients);
        }

        private void SendBlockedWords(FilterMasaModel MasaModel)
        {

            if (MasaModel.SocketGuid != null && MasaModel.Connected)
                SendBlockedWords(MasaModel.SocketGuid.Value);
        }

        private void SendBlockedWords(Guid socketGuid)
        {
            var blocked = GetBlockedForClients();
            SendMessage(blocked, socketGuid, MessageType.BlockedWords);
        }

        /// <summary>
        /// Builds the list once and then returns the same cached instance to every caller. A word
        /// whose HTML-encoded form differs gets a second entry with the same ID and the encoded
        /// text, so matching also covers the entity-encoded form in raw markup. For example, a word
        /// containing "&amp;" adds a copy with "&amp;amp;", while a plain word adds nothing.
        /// </summary>
        private List<BlockedWordMessage> GetBlockedForClients()
        {
            if (_blockedWordsResult == null)
            {
                _blockedWordsResult = new List<BlockedWordMessage>();
                var repository = new BlockedWordsRepository();
                var words = repository.GetBlockedWords();
                foreach (var item in words)
                {
                    var encoded = HttpUtility.HtmlEncode(item.Word);

                    var res = new BlockedWordMessage();
                    res.ID = item.ID;
                    res.MatchWholeWord = item.MatchWholeWord;
                    res.Word = item.Word;
                    _blockedWordsResult.Add(res);
                    if (encoded != item.Word)
                    {
                        res = new BlockedWordMessage();
                        res.ID = item.ID;
                        res.MatchWholeWord = item.MatchWholeWord;
                        res.Word = encoded;
                        _blockedWordsResult.Add(res);
                    }

                }

                return _blockedWordsResult;

            }
            return _blockedWordsResult;
        }

        /// <summary>
        /// Stores the given bytes as the session and saves settings. Passing null clears the
        /// session, and CheckToken then fails on the next start.
        /// </summary>
        private void SaveToken(byte[] data)
        {
            var repo = new GeneralSettingRepository();
            GeneralSettings.Session = data;
            repo.SaveGeneralSetting(GeneralSettings);
        }

        /// <summary>
        /// Reads user ID and token from the stored session. A missing or unreadable session yields
        /// 0 and an empty string instead of throwing.
        /// </summary>
        private void LicenceInfo(out int userid, out string token)
        {
            try
            {
                var gZip = new GZip();
                FilterActivationResult activationResult = this.GetActivationResult();
                if (activationResult != null)
                {
                    token = gZip.Decompress<string>(activationResult.Token);
                    userid = activationResult.UserID;
                }
                else
                {
                    userid = 0;
                    token = "";
                }

            }
            catch (Exception)
            {
                userid = 0;
                token = "";
            }
        }

        /// <summary>
        /// Decompresses the stored session into an activation result. A null or corrupt session
        /// returns null because every exception is swallowed.
        /// </summary>
        private FilterActivationResult GetActivationResult()
        {
            try
            {
                GZip gZip = new GZip();
                var byteResult = GeneralSettings.Session;

                var activationResult = gZip.Decompress<FilterActivationResult>(byteResult);
                return activationResult;
            }
            catch
            {

            }
            return null;
        }

        internal void ErrorLogger(global::Utilities.TextFileLogger sender, string error)
        {
            //Ignore
        }

        /// <summary>
        /// Stops accepting connections, then disconnects every slot that still has a socket. Errors
        /// are ignored so shutdown continues.
        /// </summary>
        internal void ReadyToFall()
        {
            try
            {
                if (this.Listener != null)
                {
                    this.Listener.Stop();
                    foreach (var item in MasaViewModels)
                    {
                        if (item.SocketGuid != null)
                        {
                            this.Listener.Disconnect(item.SocketGuid.Value, false);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fails when no session or token is stored. The first call succeeds offline because of
        /// FirstInit. Later calls get a token from CheckTokenFromWebService. A null result clears
        /// the session and asks for a restart. A token is re-compressed into the result, the whole
        /// result is saved as the new session, ClientCount is copied, and all clients get a fresh
        /// response.
        /// </summary>
        private bool CheckToken()
        {
            bool result = false;
            try
            {
                var gzip = new GZip();
                var actResult = GetActivationResult();
                if (actResult == null)
                    return false;
                if (actResult.Token == null)
                    return false;
                if (FirstInit)
                {
                    FirstInit = false;
                    return true;
                }
                var tokenString = gzip.Decompress<string>(actResult.Token);
                var retString = CheckTokenFromWebService(actResult);
                this.token = retString;
                this.userid = actResult.UserID;
                if (retString == null)
                {
                    SaveToken(null);
                    if (RestartRequest != null)
                        RestartRequest(this, EventArgs.Empty);
                }
                else
                {
                    // Saving the whole result also keeps the LastTokenCheckTime and TryCount
                    // values that CheckTokenFromWebService just changed.
                    actResult.Token = gzip.Compress(retString);
                    SaveToken(gzip.Compress(actResult));
                    result = true;

                    GeneralSettingSurrogate src = GeneralSettings;
                    src.ClientCount = actResult.ClientCount;
                    new GeneralSettingRepository().SaveGeneralSetting(src);
                    this.SendAllClientResponse(false);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Contacts the service only when the last check is over three hours old, or lies in the
        /// future after a clock change. Otherwise it returns the stored token. A successful reply
        /// renews the token and resets the check time and TryCount. A reply without a new token
        /// returns null. Each exception adds one try and keeps the old token until 100 tries. Since
        /// the check time is not advanced on failure, hourly checks after the three-hour window
        /// reach 100 after about 100 failed hours, and null is then returned.
        /// </summary>
        private string CheckTokenFromWebService(FilterActivationResult actresult)
        {
            string retString = null;
            var gZip = new GZip();
            if ((DateTime.Now - actresult.LastTokenCheckTime).TotalHours > 3 || (DateTime.Now - actresult.LastTokenCheckTime).TotalHours < 0)
            {
                var client = new Server.Core.WebServiceProxy.FilterWebServiceClient(this.binding, epa);
                try
                {
                    client.Open();
                    var returnResult = client.CheckToken(actresult.UserID, GetTokenString(actresult.Token));
                    var tokenResponse = gZip.Decompress<TokenResponse>(returnResult);
                    if (tokenResponse != null && tokenResponse.NewToken != null)
                    {
                        retString = tokenResponse.NewToken;
                        actresult.LastTokenCheckTime = DateTime.Now;
                        actresult.TryCount = 0;
                    }
                }
                catch
                {
                    actresult.TryCount++;
                    if (actresult.TryCount < 100)
                        retString = GetTokenString(actresult.Token);
                    else
                        retString = null;
                }
                finally
                {
                    if (client.State == CommunicationState.Opened)
                        client.Close();
                }
            }
            else
            {
                retString = GetTokenString(actresult.Token);
            }

            return retString;
        }

        /// <summary>
        /// Decompresses a gzip-compressed token back to its string.
        /// </summary>
        private string GetTokenString(byte[] tokenBytes)
        {
            return (new GZip()).Decompress<string>(tokenBytes);
        }

        /// <summary>
        /// Reads the file's Length bytes with a single Read call into a new buffer and returns it.
        /// The finally closes the stream even if reading throws.
        /// </summary>
        private byte[] GetBytesFromFile(string fullFilePath)
        {
            FileStream fs = File.OpenRead(fullFilePath);
            try
            {
                var bytes = new byte[fs.Length];
                fs.Read(bytes, 0, Convert.ToInt32(fs.Length));
                fs.Close();
                return bytes;
            }
            finally
            {
                fs.Close();
            }
        }

        private void CheckTokenCallBack(object state)
        {
            this.CheckToken();
        }

        /// <summary>
        /// Sends the trimmed user name and the product key to the service and stores the returned
        /// bytes as the session. It then copies the licensed client count into settings. A failure
        /// shows the exception message. Either way RestartRequest is raised, so the owner rebuilds
        /// with the new session or shows activation again.
        /// </summary>
        private void ActivationModel_ActivationRequest(object sender, EventArgs e)
        {
            try
            {
                var client = new CallaTec.Filter.Server.Core.WebServiceProxy.FilterWebServiceClient(this.binding, epa);
                client.Open();
                var retRes = client.LicenceActivationV2(ActivationModel.UserName.Trim(), ActivationModel.ProductKey);
                client.Close();
                SaveToken(retRes);
                var resultres = (new GZip()).Decompress<FilterActivationResult>(retRes);
                var item = new GeneralSettingRepository();
                GeneralSettingSurrogate src = GeneralSettings;
                src.ClientCount = resultres.ClientCount;
                item.SaveGeneralSetting(src);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            if (RestartRequest != null)
                RestartRequest(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears the socket state of the slot bound to this socket. ClientIdentified unbinds a
        /// socket from other slots before binding it, so at most one slot matches and
        /// SingleOrDefault does not throw.
        /// </summary>
        private void Listener_Disconnected(Guid SocketGuid, EndPoint RemoteEndPoint, EndPoint LocalEndPoint)
        {
            lock (this.lockObj)
            {
                var masaItem = MasaViewModels.Where(u => u.SocketGuid == SocketGuid).SingleOrDefault();
                if (masaItem != null)
                {
                    masaItem.Connected = false;
                    masaItem.PingTime = null;
                    masaItem.PongTime = null;
                    masaItem.SocketGuid = null;
                }
            }
        }

        /// <summary>
        /// Identity messages skip the lookup because their socket is not yet bound to a slot. Other
        /// types look up the slot by GUID, and an unknown socket gives null. Every exception is
        /// swallowed, so a malformed payload or a failed dereference just drops the message.
        /// </summary>
        private void Listener_DataReceived(Guid SocketGuid, int MessageType, byte[] Data, EndPoint RemoteEndPoint)
        {
            try
            {
                SocketMessages.MessageType mtype = (SocketMessages.MessageType)MessageType;

                FilterMasaModel findedModel = null;
                if (mtype != SocketMessages.MessageType.Identity)
                    findedModel = MasaViewModels.Where(u => u.SocketGuid == SocketGuid).SingleOrDefault();


                switch (mtype)
                {
                    // The client's byte counts go into the shared counters and into its own model.
                    // Invoke waits on the UI thread, so this socket callback blocks until the UI
                    // has taken the values.
                    case SocketMessages.MessageType.BandwithValue:
                        if (findedModel != null)
                        {
                            var bandWithVal = Data.DeSerialize<BandWithValue>();
                            System.Threading.Interlocked.Add(ref ReceivedLen, bandWithVal.ReceivedLen);
                            System.Threading.Interlocked.Add(ref SentLen, bandWithVal.SentLen);
                            if (Application.Current != null && bandWithVal != null)
                            {
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    findedModel.AddReceivedData(bandWithVal.ReceivedLen, bandWithVal.SentLen);
                                }));
                            }

                        }
                        break;
                    case SocketMessages.MessageType.Identity:
                        this.ClientIdentified(SocketGuid, Data.DeSerialize<ClientIdentity>());
                        break;
                    // Each query runs on its own new thread. URL queries are checked with this
                    // client's site lookups and sent back with the verdict and a possibly
                    // rewritten Url. Only definite Allowed or Blocked verdicts update the counters
                    // and add a notification. Other query types are sent back unchanged.
                    case SocketMessages.MessageType.QueryBlackList:
                        if (findedModel == null) return;
                        Thread t = new Thread(new ThreadStart(() =>
                        {
                            var message = Data.DeSerialize<BlackListQuery>();
                            if (message == null)
                                return;
                            if (message.QueryType == BlackListQueryTypeEnum.URL)
                            {
                                string changedUrl = "";
                                UrlCheckResposeEnum retResult = FilterQuery.CheckSite(message.Url, out changedUrl, (Address, Allowed) =>
                                 {
                                     return GetSitesFromRepositoryForClient(Address, Allowed, findedModel);
                                 });
                                message.Response = retResult;
                                message.Url = changedUrl;
                                SendMessage(message, SocketGuid, SocketMessages.MessageType.QueryBlackList);
                                if (findedModel != null)
                                    findedModel.SiteCheckedCount++;
                                if (retResult == UrlCheckResposeEnum.Blocked || retResult == UrlCheckResposeEnum.Allowed)
                                {
                                    var allowed = retResult == UrlCheckResposeEnum.Allowed;
                                    if (findedModel != null)
                                    {
                                        if (allowed) findedModel.SiteAllowedCount++;
                                        else findedModel.SiteBlockedCount++;
                                    }
                                    if (findedModel != null)
                                        AddWebsiteNotificaton(allowed, message.Url, findedModel.MasaNo);
                                }

                            }
                            else
                            {
                                SendMessage(message, SocketGuid, SocketMessages.MessageType.QueryBlackList);
                            }
                        }));
                        t.Start();

                        break;
                    // Answers a client's request for its configuration on a separate thread,
                    // without clearing its cache.
                    case SocketMessages.MessageType.InformationRequest:
                        if (findedModel != null)
                        {
                            Thread t3 = new Thread(new ThreadStart(() =>
                            {
                                this.SendClientResponse(findedModel, false);
                            }));
                            t3.Start();
                        }
                        break;
                    case SocketMessages.MessageType.BlockedContent:
                        if (findedModel != null)
                        {
                            var result = Data.DeSerialize<ContentBlocked>();
                            if (result != null)
                            {
                                AddContentNotification(result, findedModel.MasaNo);
                            }
                        }
                        break;
                    // Stamps the pong time that pingTimerCallback compares with the last ping.
                    case SocketMessages.MessageType.Pong:
                        if (findedModel != null)
                        {
                            findedModel.PongTime = DateTime.Now;
                        }
                        break;
                    // Answers a client's own ping directly without needing a slot.
                    case SocketMessages.MessageType.Ping:
                        SendMessage("Pong", SocketGuid, SocketMessages.MessageType.Pong);
                        break;
                    case SocketMessages.MessageType.NetworkLimitState:
                        {
                            var stopped = Data.DeSerialize<bool>();

                            if (findedModel != null)
                                findedModel.NetworkLimitState = stopped;
                        }
                        break;
                    // Both USB messages and the removable-disk message read the slot's name. If no
                    // slot matched, the dereference throws and the outer catch drops the message.
                    case SocketMessages.MessageType.UsbDeviceRemoved:
                        {
                            AddGeneralNotification(string.Format("{0} | USB aygıt çıkarıldı..", findedModel.ClientName), Resource.usb_unpluged.Bitmap2BitmapImage());
                        }
                        break;
                    case SocketMessages.MessageType.UsbDeviceInserted:
                        {
                            AddGeneralNotification(string.Format("{0} | USB aygıt takıldı..", findedModel.ClientName), Resource.usb_pluged.Bitmap2BitmapImage());
                            OpenPopup();
                        }
                        break;
                    case SocketMessages.MessageType.RemovableArrived:

                        {
                            // True means the client rejected the removable disk. False means it
                            // could not reject it, which also opens the popup.
                            bool result = Data.DeSerialize<bool>();
                            if (result)
                                AddGeneralNotification(string.Format("{0} | Çıkarılabilir disk reddedildi..", findedModel.ClientName), Resource.usb_rejected.Bitmap2BitmapImage());
                            else
                            {
                                AddGeneralNotification(string.Format("{0} | Çıkarılabilir disk rededilemedi!..", findedModel.ClientName), Resource.usb_pluged.Bitmap2BitmapImage());
                                OpenPopup();
                            }
                        }
                        break;
                    case SocketMessages.MessageType.IpLog:
                        var log = Data.DeSerialize<IPLog>();
                        AddIpLog(log);
                        break;
                    case SocketMessages.MessageType.TLDMessage:
                        // The payload is one string with the TLD before the separator and the URL
                        // after it. A payload without the separator throws at res[1], and the
                        // message is dropped.
                        var res = Data.DeSerialize<string>().Split(new string[] { "|-~-~-|" }, StringSplitOptions.None);
                        AddTLDNotificaton(res[0], res[1], findedModel.MasaNo);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds one semicolon-separated row with a time in the current culture and the protocol
        /// (Direction 3 is UDP, anything else TCP). It also holds addresses, ports, the direction
        /// label (1 is incoming, anything else outgoing), process and URL. The header is queued
        /// only when today's file does not exist yet and nothing is waiting in the queue, so it
        /// lands once at the top of a new file.
        /// </summary>
        private void AddIpLog(IPLog ipLog)
        {
            bool addHeader = false;
            string loglocation = GeneralSettings.IPLogExportPath;
            var now = DateTime.Now;
            // The file name uses unpadded year, month and day, the same pattern
            // IpLoadTimerCallBack writes to.
            if (!File.Exists(Path.Combine(loglocation, now.Year.ToString() + "-" + now.Month.ToString() + "-" + now.Day.ToString() + ".csv")) && ipLogTemp.Count == 0)
            {
                addHeader = true;
            }
            var item = new string[]{
                  DateTime.Now.ToString(),
                  ipLog.Direction==3?"UDP":"TCP",
                  ipLog.LocalIP,
                  ipLog.Mac,
                  ipLog.DestionationIP,
                  ipLog.DestinationPort.ToString(),
                  ipLog.SourceIP,
                  ipLog.SourcePort.ToString(),
                  ipLog.Direction==1?"Gelen":"Giden",
                  ipLog.ProcessID.ToString(),
                  ipLog.ProcessName,
                  ipLog.Url
            };
            if (addHeader)
            {
                var header = new string[] {
                    "Zaman",
                    "Protokol",
                    "Yerel Ip",
                    "MAC",
                    "Hedef Ip",
                    "Hedef Port",
                    "Kaynak Ip",
                    "Kaynak Port",
                    "Yönelim",
                    "İşlem Id",
                    "İşlem Adı",
                    "URL"
                };
                ipLogTemp.Enqueue(string.Join(";", header));
            }
            ipLogTemp.Enqueue(string.Join(";", item));
        }
        /// <summary>
        /// Creates the log directory if needed and appends all queued lines to today's file.
        /// Overlapping ticks return at once while a flush runs. Errors are swallowed, and the flag
        /// is cleared afterwards in every case.
        /// </summary>
        private void IpLoadTimerCallBack(object state)
        {
            try
            {
                if (ipLogInProcess)
                {
                    return;
                }
                ipLogInProcess = true;
                var loglocation = GeneralSettings.IPLogExportPath;
                if (!Directory.Exists(loglocation))
                {
                    Directory.CreateDirectory(loglocation);
                }
                var now = DateTime.Now;
                var FileName = Path.Combine(loglocation, now.Year.ToString() + "-" + now.Month.ToString() + "-" + now.Day.ToString() + ".csv");
                if (ipLogTemp.Count > 0)
                {
                    using (StreamWriter logFile = File.AppendText(FileName))
                    {
                        // Lines leave the one queue in the order they came; one added meanwhile is
                        // written now or at the next flush.
                        string item;
                        while (ipLogTemp.TryDequeue(out item))
                        {
                            logFile.WriteLine(item);
                        }
                    }
                }

            }
            catch (Exception)
            {

            }

            ipLogInProcess = false;
        }

        /// <summary>
        /// Names the client by its slot, or by a number-based fallback when no slot matches. The
        /// URL is cut at its first separator. Words are deduplicated case-insensitively, so "Bad"
        /// and "bad" show once as "bad". The detail view model's events are wired so the user can
        /// allow or block the URL. The popup then opens if notifications are enabled.
        /// </summary>
        public void AddContentNotification(ContentBlocked contentMessage, long masano)
        {
            var masa = MasaViewModels.Where(u => u.MasaNo == masano).SingleOrDefault();
            var machineName = masa != null ? masa.ClientName : ("Masa No:" + masano);


            var words = string.Join(", ", contentMessage.BlockedWords.Select(u => u.Word).ToArray());
            var finUrl = contentMessage.Url.Split(new string[] { "-/-|-/-" }, StringSplitOptions.None)[0];
            var words2 = string.Join(", ", contentMessage.BlockedWords.GroupBy(u => u.Word.ToLower()).Select(u => u.Key).ToArray());
            var detailModel = new ContentBlockedNotificationViewModel(contentMessage.FindedURL, finUrl, contentMessage.BlockedWords.Count, contentMessage.Allowed, words2);
            detailModel.AddToAllowed += detaildModel_AddToAllowed;
            detailModel.AddToBlocked += detaildModel_AddToBlocked;
            detailModel.NotificationRemoved += detaildModel_NotificationRemoved;
            NotificationsWorkspace.AddNotification(detailModel, machineName + " | " + finUrl + " adresinde yasak olarak tanımlanmış " + contentMessage.BlockedWords.Count + " kelime bulundu.", contentMessage.Allowed ? Resources.Resource.allowedurl.Bitmap2BitmapImage() : Resources.Resource.blockedurl.Bitmap2BitmapImage());
            OpenPopup();
        }

        /// <summary>
        /// Unsubscribes the handlers attached in AddContentNotification, so a removed
        /// notification's view model no longer holds a reference back to this instance.
        /// </summary>
        private void detaildModel_NotificationRemoved(object sender, EventArgs e)
        {
            var dm = sender as ContentBlockedNotificationViewModel;
            if (dm != null)
            {
                dm.AddToAllowed -= detaildModel_AddToAllowed;
                dm.AddToBlocked -= detaildModel_AddToBlocked;
                dm.NotificationRemoved -= detaildModel_NotificationRemoved;
            }
        }

        private void AddErrorNotification(string Message)
        {
            AddGeneralNotification(Message, Resource.error24.Bitmap2BitmapImage());
        }

        private void AddInfoNotification(string Message)
        {
            AddGeneralNotification(Message, Resource.info24.Bitmap2BitmapImage());
        }

        private void AddInfoNotification(string Message, ViewModelBase InlineDetail)
        {
            AddGeneralNotification(Message, Resource.info24.Bitmap2BitmapImage(), InlineDetail);
        }

        private void AddWarningNotification(string Message)
        {
            AddGeneralNotification(Message, Resource.warning24.Bitmap2BitmapImage());
        }

        /// <summary>
        /// Queues the notification on the dispatcher at Background priority, so worker threads can
        /// call it. When Application.Current is null, for example during shutdown, the message is
        /// dropped.
        /// </summary>
        public void AddGeneralNotification(string Message, BitmapSource Icon)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    NotificationsWorkspace.AddNotification(null, Message, Icon);
                }));
            }
        }

        public void AddGeneralNotification(string Message, BitmapSource Icon, ViewModelBase InlineDetail)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    NotificationsWorkspace.AddNotification(null, Message, Icon, InlineDetail);
                }));
            }
        }

        /// <summary>
        /// Adds an update notification whose detail view model carries the download URL. The popup
        /// is forced open, ignoring the Notification setting.
        /// </summary>
        private void NewUpdateNotification(string version, string downloadUrl)
        {
            NewUpdateViewModel viewModel = new NewUpdateViewModel(downloadUrl);
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    NotificationsWorkspace.AddNotification(viewModel, $"CallaTec Filter {version} sürümü kullanıma hazır.. Detaylar için tıklayın.", Resource.update24.Bitmap2BitmapImage(), null);
                    this.OpenPopup(true);
                }));
            }
        }

        /// <summary>
        /// On a worker thread, stores the address only if it is not already in the repository. A
        /// siteType of 1 makes it allowed, and any other value leaves it blocked. The callback runs
        /// only when a new row was saved.
        /// </summary>
        private void recommend_AddWebSite(string address, int siteType, Action callBack)
        {
            Thread t = new Thread(new ThreadStart(() =>
            {
                var repo = new WebSiteRepository();
                if (repo.GetWebSite(address) == null)
                {
                    WebSiteSurrogate surrogate = new WebSiteSurrogate();
                    surrogate.Address = address;
                    surrogate.Version = -1;
                    surrogate.Allowed = siteType == 1;
                    repo.SaveWebSite(surrogate);
                    callBack();
                }
            }));
            t.Start();
        }

        /// <summary>
        /// When the selected URL is not yet stored, it is saved with the default Allowed value and
        /// Version -1. It is then recommended through the push client as type 0 and reported to the
        /// web service's blocked list, where failures are ignored. An existing entry is left as it
        /// is and nothing is sent.
        /// </summary>
        private void detaildModel_AddToBlocked(object sender, EventArgs e)
        {
            var model = sender as ContentBlockedNotificationViewModel;
            if (model != null)
            {
                var t = new Thread(new ThreadStart(() =>
                {
                    var repo = new WebSiteRepository();
                    if (repo.GetWebSite(model.SelectedUrl) == null)
                    {
                        WebSiteSurrogate surrogate = new WebSiteSurrogate();
                        surrogate.Address = model.SelectedUrl;
                        surrogate.Version = -1;
                        repo.SaveWebSite(surrogate);

                        this.LicenceInfo(out int userid, out string token);

                        this.signalRClient?.AddRecommendSite(userid, 0, model.SelectedUrl, true);

                        try
                        {
                            using (var proxy = new CallaTec.Filter.Server.Core.WebServiceProxy.FilterWebServiceClient(this.binding, epa))
                            {
                                proxy.AddUsersBlockedList(model.SelectedUrl, userid, token);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }));
                t.Start();
            }
        }

        /// <summary>
        /// Saves an unknown URL as allowed, taking NotSubLink from the view model, and recommends
        /// it as type 1 through the push client. No web-service call is made, and an existing entry
        /// is left as it is.
        /// </summary>
        private void detaildModel_AddToAllowed(object sender, EventArgs e)
        {
            var model = sender as ContentBlockedNotificationViewModel;
            if (model != null)
            {
                var t = new Thread(new ThreadStart(() =>
                {
                    var repo = new WebSiteRepository();

                    var site = repo.GetWebSite(model.SelectedUrl);
                    if (site == null)
                    {
                        site = new WebSiteSurrogate();
                        site.Address = model.SelectedUrl;
                        site.Allowed = true;
                        site.Version = -1;
                        site.NotSubLink = model.NotSublink;
                        repo.SaveWebSite(site);

                        this.LicenceInfo(out int userid, out string token);

                        this.signalRClient?.AddRecommendSite(userid, 1, model.SelectedUrl, true);
                    }
                }));
                t.Start();
            }
        }

        /// <summary>
        /// Linear scan of the notified-address bag.
        /// </summary>
        private bool InNotifiedSite(string address)
        {
            return this.NotifiedSites.Where(c => c == address).Count() > 0;
        }

        /// <summary>
        /// Queued on the dispatcher at Background priority. A URL already recorded in NotifiedSites
        /// is skipped, but this method does not add to that bag. The message wording follows the
        /// TLD rule stored when the notification is built, not at the time of the hit.
        /// </summary>
        private void AddTLDNotificaton(string tld, string url, int masano)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
                return;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!this.InNotifiedSite(url))
                {
                    var masa = MasaViewModels.Where(u => u.MasaNo == masano).SingleOrDefault();
                    var machineName = masa != null ? masa.ClientName : ("Masa No:" + masano);
                    var src = new TLDRuleRepository().Get(tld);
                    var tldNot = new TLDNotificationViewModel(tld);
                    tldNot.OperationComplate += this.DetailModel_OperationComplate;
                    if (src.Allowed)
                    {
                        NotificationsWorkspace.AddNotification(tldNot, machineName + " | " + tld + " uzantısına izin verildi.", Resources.Resource.allowedurl.Bitmap2BitmapImage());
                    }
                    else
                    {
                        NotificationsWorkspace.AddNotification(tldNot, machineName + " | " + tld + " uzantısı engellendi.", Resources.Resource.blockedurl.Bitmap2BitmapImage());
                    }
                }
            }));
        }

        /// <summary>
        /// After the user acts on a TLD notification, rebuilds both TLD parsers from every stored
        /// rule and sends clients the new lists.
        /// </summary>
        private void DetailModel_OperationComplate(object sender, EventArgs e)
        {
            TLDNotificationViewModel model = (TLDNotificationViewModel)sender;
            if (model != null)
            {
                model.NotificationRemoved -= this.DetailModel_OperationComplate;

                var tldRules = new TLDRuleRepository().GetAll();
                ServerViewModel_TLDChanges(tldRules);
            }
        }

        /// <summary>
        /// Queued on the dispatcher at Background priority. It skips URLs already notified and
        /// builds a detail view model from the stored site, so the user can remove the site or move
        /// it to the other list. The stored address is then recorded in NotifiedSites.
        /// </summary>
        private void AddWebsiteNotificaton(bool allowed, string url, int masano)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null)
                return;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (!this.InNotifiedSite(url))
                {
                    var masa = MasaViewModels.Where(u => u.MasaNo == masano).SingleOrDefault();
                    var machineName = masa != null ? masa.ClientName : ("Masa No:" + masano);
                    var site = new WebSiteRepository().GetWebSite(url);
                    // A site gone from the list meanwhile has nothing to show.
                    if (site == null)
                        return;
                    WebsiteBlockedNotificationViewModel blockedWebSite = new WebsiteBlockedNotificationViewModel(site);
                    blockedWebSite.UrlRemove += detailModel_UrlRemove;
                    blockedWebSite.UrlRemoveToAllowedList += detailModel_UrlRemoveToAllowedList;
                    blockedWebSite.NotificationRemoved += detailModel_NotificationRemoved;
                    if (allowed)
                    {

                        NotificationsWorkspace.AddNotification(blockedWebSite, machineName + " | " + site.Address + " adresine izin verildi.", Resources.Resource.allowedurl.Bitmap2BitmapImage());
                    }
                    else
                    {
                        NotificationsWorkspace.AddNotification(blockedWebSite, machineName + " | " + site.Address + " adresi engellendi.", Resources.Resource.blockedurl.Bitmap2BitmapImage());
                    }
                    // syncObject serializes additions; InNotifiedSite reads the bag without taking
                    // it.
                    lock (this.syncObject)
                    {
                        this.NotifiedSites.Add(site.Address);
                    }
                }
            }));
        }

        private void detailModel_NotificationRemoved(object sender, EventArgs e)
        {
            var dm = sender as WebsiteBlockedNotificationViewModel;
            if (dm != null)
            {
                dm.UrlRemove -= detailModel_UrlRemove;
                dm.UrlRemoveToAllowedList -= detailModel_UrlRemoveToAllowedList;
                dm.NotificationRemoved -= detailModel_NotificationRemoved;
            }
        }

        /// <summary>
        /// Flips the stored site between allowed and blocked, then tells clients to add it under
        /// the new state and delete it under the old one. For example, a blocked site becomes
        /// allowed, giving one entry with Blocked false and Deleted false and one with Deleted true
        /// and Blocked true.
        /// </summary>
        private void detailModel_UrlRemoveToAllowedList(object sender, EventArgs e)
        {
            var dm = sender as WebsiteBlockedNotificationViewModel;
            if (dm != null)
            {
                var repo = new WebSiteRepository();
                var web = repo.GetWebSite(dm.URL);
                if (web != null)
                {
                    web.Allowed = !web.Allowed;
                    repo.SaveWebSite(web);
                    if (web != null)
                    {
                        List<ChangedSiteModel> sites = new List<ChangedSiteModel>();
                        sites.Add(new ChangedSiteModel() { Deleted = false, Blocked = !web.Allowed, Site = web.Address });
                        sites.Add(new ChangedSiteModel() { Deleted = true, Blocked = web.Allowed, Site = web.Address });
                        ServerViewModel_WebSitesChanged(sites);
                    }
                }
            }

        }

        /// <summary>
        /// The site is read before deleting it, so the change message can say which list it was
        /// removed from. Nothing is sent when it was not stored.
        /// </summary>
        private void detailModel_UrlRemove(object sender, EventArgs e)
        {
            var dm = sender as WebsiteBlockedNotificationViewModel;
            if (dm != null)
            {
                var repo = new WebSiteRepository();
                var src = repo.GetWebSite(dm.URL);
                repo.DeleteWebSite(dm.URL);
                if (src != null)
                {
                    var list = new List<ChangedSiteModel>();
                    list.Add(new ChangedSiteModel { Deleted = true, Blocked = !src.Allowed, Site = src.Address });
                    ServerViewModel_WebSitesChanged(list);
                }
            }
        }

        /// <summary>
        /// Queued on the dispatcher. The popup opens only when it is closed, notifications exist,
        /// and either the Notification setting is on or forceOpen is true. The first notification
        /// is selected before showing it.
        /// </summary>
        private void OpenPopup(bool forceOpen = false)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // MainWindow is set once the password is passed; until then no popup shows.
                if (MainWindow != null && !NotificationsPopup.IsOpen && (GeneralSettings.Notification || forceOpen) && NotificationsWorkspace.Notifications.Count > 0)
                {
                    NotificationsWorkspace.Notifications[0].IsSelected = true;
                    NotificationsPopup.IsOpen = true;
                    ActivatePopup(NotificationsPopup);
                }
            }));
        }

        /// <summary>
        /// Compares the primary screen's size in device pixels (Forms Screen) with WPF's
        /// device-independent size to get a scale ratio. The work area's bottom-right corner is
        /// scaled by that ratio and the popup's size subtracted. For example, at ratio 1.5 a
        /// work-area right edge of 1920 becomes 2880, and a 400-wide popup gets X 2480. Any
        /// exception returns an empty placement array.
        /// </summary>
        private CustomPopupPlacement[] CustomPlacement(Size popupSize, Size targetSize, Point offset)
        {
            try
            {
                var ratioX = 1d;
                var ratioY = 1d;

                var mainWindow = MainWindow;
                var Height = Screen.PrimaryScreen.Bounds.Height;
                var Height2 = System.Windows.SystemParameters.PrimaryScreenHeight;
                var Width = Screen.PrimaryScreen.Bounds.Width;
                var Width2 = System.Windows.SystemParameters.PrimaryScreenWidth;

                ratioX = Width / Width2;
                ratioY = Height / Height2;

                var targetPoint = System.Windows.SystemParameters.WorkArea.BottomRight;
                targetPoint.Y = targetPoint.Y * ratioY - popupSize.Height;
                targetPoint.X = targetPoint.X * ratioX - popupSize.Width;


                CustomPopupPlacement placement1 =
                    new CustomPopupPlacement(
                        targetPoint,
                        PopupPrimaryAxis.Vertical);

                CustomPopupPlacement[] ttplaces =
                    new CustomPopupPlacement[] { placement1 };
                return ttplaces;
            }
            catch (Exception)
            {

            }
            return new CustomPopupPlacement[0];
        }

        /// <summary>
        /// Site lookups for the server machine's own filter. When the global Active flag is off, an
        /// empty list is returned for both allowed and blocked queries.
        /// </summary>
        private List<CallaTec.Filter.Commons.WebSiteQueryItem> GetSitesFromRepository(string Address, bool Allowed)
        {
            var result = new List<CallaTec.Filter.Commons.WebSiteQueryItem>();
            if (GeneralSettings.Active)
            {
                var rep = new WebSiteRepository();
                if (Allowed)
                {
                    result = rep.GetAllowedWebSitesStrings(Address);
                }
                else
                {
                    result = rep.GetBlockedWebSitesStrings(Address, !GeneralSettings.Active);
                }
            }
            return result;
        }

        /// <summary>
        /// Site lookups for one client. A slot with its own settings active uses its FilterActive,
        /// otherwise the global Active, and the negation is passed to the blocked query. Allowed
        /// entries are returned even when filtering is off.
        /// </summary>
        private List<CallaTec.Filter.Commons.WebSiteQueryItem> GetSitesFromRepositoryForClient(string Address, bool Allowed, FilterMasaModel findedModel)
        {
            var result = new List<CallaTec.Filter.Commons.WebSiteQueryItem>();

            var rep = new WebSiteRepository();
            if (Allowed)
            {
                result = rep.GetAllowedWebSitesStrings(Address);
            }
            else
            {
                result = rep.GetBlockedWebSitesStrings(Address, findedModel.ClientSetting.SettingsActive ? !findedModel.ClientSetting.FilterActive : !GeneralSettings.Active);
            }

            return result;
        }

        /// <summary>
        /// Serializes the payload as object and sends it with the message type's integer value,
        /// returning the listener's result.
        /// </summary>
        private bool SendMessage(object Data, Guid SocketGuid, MessageType messageType)
        {
            return Listener.SendData(SocketGuid, CallaTec.Filter.Utilities.Extensions.Serialize<object>(Data), (int)messageType);
        }

        /// <summary>
        /// Returns the last run of digits in the name, or 0 when snapping to client numbers is off.
        /// For example, "cafe-12" gives 12, "pc3x" gives 3 (the trailing letter is skipped until a
        /// digit is found), and a name without digits gives 0. A run too long for int fails
        /// TryParse and also gives 0.
        /// </summary>
        public int ParseNumberFromString(string str)
        {
            if (!GeneralSettings.SnapToClientNumber)
                return 0;

            string numberstr = "";
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (!string.IsNullOrEmpty(numberstr) && (!char.IsDigit(str[i])))
                    break;
                if (char.IsDigit(str[i]))
                    numberstr = numberstr.Insert(0, Convert.ToString(str[i]));
            }
            var ret = 0;
            int.TryParse(numberstr, out ret);
            return ret;
        }

        /// <summary>
        /// A null identity is disconnected at once.
        /// </summary>
        private void ClientIdentified(Guid SocketGuid, ClientIdentity clientIdentity)
        {
            if (clientIdentity == null)
            {
                Listener.Disconnect(SocketGuid, true);
                return;
            }
            // The client's own number is used only when it is not -1 and snapping is on. Otherwise
            // the number is parsed from the name, and that gives 0 whenever snapping is off.
            var masaNo = clientIdentity.MasaNo == -1 || !GeneralSettings.SnapToClientNumber ? ParseNumberFromString(clientIdentity.ClientName) : clientIdentity.MasaNo;

            // With no number, the client takes a slot already carrying its name. Failing that, it
            // takes the lowest-numbered non-server slot with an empty name.
            if (masaNo == 0)
            {
                var fm = MasaViewModels.Where(u => u.ClientName == clientIdentity.ClientName).FirstOrDefault();
                if (fm != null)
                {
                    masaNo = fm.MasaNo;
                }
                else
                {
                    fm = MasaViewModels.OrderBy(u => u.MasaNo).Where(u => string.IsNullOrWhiteSpace(u.ClientName) && u.MasaNo != 0).FirstOrDefault();
                }
                if (fm != null)
                {
                    masaNo = fm.MasaNo;
                }
            }
            // No slot is free. The operator gets a warning and the popup, and the client is told
            // the licensed client count with ClientLimitExceeded.
            if (masaNo == 0)
            {
                var ms = clientIdentity.ClientName + " adlı bilgisayar bağlanmaya çalıştı, ancak boş masa bulunamadı. Eğer bilgisayar adını değiştirdiyseniz, bilgisayarınızın adınının sonuna masa numarasını ekleyin. Örnek: intcafe-1, intcafe1 gibi. Ya da genel ayarlardan \"İstemcileri numaralarına göre yerleştir\"  seçeneğini kaldırın. Ağa yeni bir bilgisayar eklediyseniz lisans sayınızı aşmış olabilirsiniz. Lütfen yeni lisans sayınızı artırmak için iletişime geçin.";
                AddWarningNotification(ms);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!this.NotificationsPopup.IsOpen)
                        {
                            if (this.NotificationsWorkspace.Notifications.Count > 0)
                                this.NotificationsWorkspace.Notifications[0].IsSelected = true;
                            this.NotificationsPopup.IsOpen = true;
                            this.ActivatePopup(this.NotificationsPopup);
                        }
                    }));
                SendMessage(GeneralSettings.ClientCount, SocketGuid, MessageType.ClientLimitExceeded);

                return;

            }
            // Unbinds this socket from any other slot first, so one socket never maps to two slots
            // and the SingleOrDefault lookups elsewhere stay valid.
            var sameSocketClients = MasaViewModels.Where(c => c.SocketGuid == SocketGuid).ToList();
            foreach (var connectedItem in sameSocketClients)
            {
                connectedItem.SocketGuid = null;
                connectedItem.Connected = false;
            }
            var masaModel = MasaViewModels.Where(u => u.MasaNo == masaNo).SingleOrDefault();
            if (masaModel != null)
            {
                Guid? oldSocketGuid = null;
                // If another live socket already holds this slot, it is remembered. After the new
                // binding, it is sent OverrideID and disconnected.
                if (masaModel.Connected && masaModel.SocketGuid != null && masaModel.SocketGuid != SocketGuid)
                    oldSocketGuid = masaModel.SocketGuid;
                masaModel.PingTime = null;
                masaModel.PongTime = null;
                masaModel.ClientName = clientIdentity.ClientName;
                masaModel.SocketGuid = SocketGuid;
                masaModel.Connected = true;
                masaModel.ClientVersion = clientIdentity.Version;

                // Versions are compared as exact strings, so any difference raises a warning.
                if (masaModel.ClientVersion != AssemblyVersion)
                {
                    AddWarningNotification(string.Format("{0} adlı istemcinin sürümü ({2}) uyumsuz lütfen kontrol edin. Olması gereken sürüm {1}", masaModel.ClientName, AssemblyVersion, masaModel.ClientVersion));
                }
                this.SendClientResponse(masaModel, false);
                if (oldSocketGuid != null)
                {
                    try
                    {
                        SendMessage("SameID", oldSocketGuid.Value, MessageType.OverrideID);
                        Listener.Disconnect(oldSocketGuid.Value, false);
                    }
                    catch { }
                }
                return;
            }

            // The number names no existing slot, for example 40 when only 30 slots exist, so the
            // client is refused with the licensed count.
            SendMessage(GeneralSettings.ClientCount, SocketGuid, MessageType.ClientLimitExceeded);
        }

        /// <summary>
        /// Sends each slot's response without forcing a cache clear unless the caller asks.
        /// SendClientResponse skips slots that are not connected.
        /// </summary>
        private void SendAllClientResponse(bool clearChache)
        {
            if (MasaViewModels != null)
            {
                foreach (var client in MasaViewModels)
                {
                    this.SendClientResponse(client, clearChache);
                }
            }
        }

        private void SendClientResponse(FilterMasaModel client, bool clearChache)
        {

            if (client.Connected)
            {
                // The socket GUID is checked again after the response is built, because
                // Listener_Disconnected can clear it from another thread in the meantime.
                if (client.SocketGuid != null)
                {
                    ClientResponse resp;
                    resp = CreateClientResponse(clearChache, client);
                    if (client.SocketGuid != null)
                        SendMessage(resp, client.SocketGuid.Value, MessageType.ClientResponse);
                }
            }
        }

        /// <summary>
        /// Builds a response from global settings only. Unlike the per-client overload, it leaves
        /// out the process list, TLD lists, DNS and FilterActive. Without an activation result the
        /// response is empty.
        /// </summary>
        private ClientResponse CreateClientResponse(bool clearChache, bool blockWord)
        {
            var activationResult = this.GetActivationResult();
            ClientResponse result = new ClientResponse();
            GZip gzip = new GZip();
            if (activationResult != null)
            {
                result.ServerControlledItem = serverControlledItems;
                result.ClientPassword = GeneralSettings.ClientPassword;
                result.ClearChache = clearChache;
                result.Token = gzip.Decompress<string>(activationResult.Token);
                result.WordBlock = blockWord;
                result.UserID = activationResult.UserID;
                result.WithAds = activationResult.WithAds;
                result.BlockedWords = GetBlockedForClients();
                result.ContentFilterBlock = GeneralSettings.ContentFilterBlock;
                result.BlockedPageContent = GeneralSettings.BlockedPageContent;

                result.NetworkLimit = GeneralSettings.NetworkLimit;
                result.NetworkLimitTimer = GeneralSettings.NetworkLimitTimer;
                result.NetworkUploadLimit = GeneralSettings.NetworkUploadLimit;
                result.NetworkUploadLimitTimer = GeneralSettings.NetworkUploadLimitTimer;
                result.SendUsbChanges = GeneralSettings.SendUsbChanges;
                result.DeclineRemovable = GeneralSettings.DeclineRemovable;
            }
            return result;
        }

        /// <summary>
        /// Without an activation result the response is left empty. Otherwise a slot with its own
        /// settings active supplies the filter, network and USB values, where DefaultBlock becomes
        /// ContentFilterBlock, and the global settings supply them when it does not. Token,
        /// password, process list, TLD lists, DNS and server-controlled items are added in both
        /// cases.
        /// </summary>
        private ClientResponse CreateClientResponse(bool clearChache, FilterMasaModel client)
        {
            var activationResult = this.GetActivationResult();
            ClientResponse result = new ClientResponse();
            GZip gzip = new GZip();
            if (activationResult != null)
            {
                if (client.ClientSetting.SettingsActive)
                {
                    result.WordBlock = client.ClientSetting.ContentFilterActive;
                    result.ContentFilterBlock = client.ClientSetting.DefaultBlock;
                    result.FilterActive = client.ClientSetting.FilterActive;

                    result.NetworkLimit = client.ClientSetting.NetworkLimit;
                    result.NetworkLimitTimer = client.ClientSetting.NetworkLimitTimer;
                    result.NetworkUploadLimit = client.ClientSetting.NetworkUploadLimit;
                    result.NetworkUploadLimitTimer = client.ClientSetting.NetworkUploadLimitTimer;
                    result.SendUsbChanges = client.ClientSetting.SendUsbChanges;
                    result.DeclineRemovable = client.ClientSetting.DeclineRemovable;
                }
                else
                {
                    result.WordBlock = GeneralSettings.ContentFilterActive;
                    result.ContentFilterBlock = GeneralSettings.ContentFilterBlock;
                    result.FilterActive = GeneralSettings.Active;
                    result.NetworkLimit = GeneralSettings.NetworkLimit;
                    result.NetworkLimitTimer = GeneralSettings.NetworkLimitTimer;
                    result.NetworkUploadLimit = GeneralSettings.NetworkUploadLimit;
                    result.NetworkUploadLimitTimer = GeneralSettings.NetworkUploadLimitTimer;
                    result.SendUsbChanges = GeneralSettings.SendUsbChanges;
                    result.DeclineRemovable = GeneralSettings.DeclineRemovable;
                }

                if (serverControlledItems != null)
                {
                    result.AdRegExps = serverControlledItems.AdRegExps;
                }

                result.Processes = (new ProcessRepository().GetAllProcess()).
                    Select(u => new Commons.ProcessModel() { Behavior = (ProcessBehaviors)u.Behavior, ID = u.ID, ProcessName = u.Name }).ToList();
                result.ServerControlledItem = serverControlledItems;
                result.ClientPassword = GeneralSettings.ClientPassword;
                result.ClearChache = clearChache;
                result.NetworkStopped = client.NetworkStopped;
                result.Token = gzip.Decompress<string>(activationResult.Token);
                result.WithAds = activationResult.WithAds;
                result.UserID = activationResult.UserID;
                result.BlockedWords = GetBlockedForClients();
                result.BlockedPageContent = GeneralSettings.BlockedPageContent;
                var tldRepo = new TLDRuleRepository();
                result.AllowedTLDs = tldRepo.GetAll(true).Select(u => u.Name).ToList();
                result.BlockedTLDs = tldRepo.GetAll(false).Select(u => u.Name).ToList();
                result.DNS = GeneralSettings.DNS;
                result.DefaultProcessBehavior = (ProcessBehaviors)GeneralSettings.DefaultProcessBehavior;
            }
            return result;
        }

        private void Listener_ConnectionProblem(System.Net.Sockets.SocketError Error, EndPoint RemoteEndPoint)
        {
        }

        private void Listener_Connected(Guid SocketGuid, EndPoint RemoteEndPoint, EndPoint LocalEndPoint)
        {
        }

        public int NetworkTotalUsage { get; set; }

        private Window _MainWindow;
        /// <summary>
        /// The setter forwards the window to ServerViewModel, so it must only be set after
        /// initialize has built ServerViewModel. OpenPopup shows nothing until this window is set.
        /// </summary>
        public Window MainWindow
        {
            get
            {
                return _MainWindow;
            }
            set
            {
                _MainWindow = value;
                this.ServerViewModel.MainWindow = value;
            }
        }



        private void OnpropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }


}
