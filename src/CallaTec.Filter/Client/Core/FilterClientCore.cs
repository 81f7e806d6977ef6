/*
 * Ties the filtering engine to the shared client model: the constructor routes model callbacks
 * into the engine and engine callbacks back into the model, so settings changes and filter events
 * flow both ways. The SetupRequering getter loads the saved setting, or builds defaults, and
 * pushes it into model and engine before creating the setup view model that the property-change
 * forwards write to, so it must run before those forwards fire. Start launches the USB watchers,
 * the engine and a background connect. A one-second timer reports byte counters to the server, and
 * device-arrival window messages may lead to a removable volume being removed and reported.
 */
using CallaTec.Filter.Client.MVVMLibrary.ViewModels;
using CallaTec.Filter.Commons;
using CallaTec.Filter.Core;
using CallaTec.Filter.Utilities;
using CallaTec.SocketLibrary.Common;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace CallaTec.Filter.Client.Core
{
    public class FilterClientCore
    {  
        /// <summary>
        /// Used only to obtain WM_MY_MSG below.
        /// </summary>
        [DllImport("user32")]
        private static extern int RegisterWindowMessage(String message);

        /// <summary>
        /// Held in a field so the timer object stays referenced; an unreferenced
        /// System.Threading.Timer can be collected and stop firing.
        /// </summary>
        private Timer dataTimer;

        public event EventHandler OnOverrideOrExceeded;

        /// <summary>
        /// Registered once in the static initializer; every process registering the same name gets
        /// the same message id, so another window of this program can recognise it.
        /// </summary>
        public static readonly int WM_MY_MSG = RegisterWindowMessage("FILTER_CLIENT_MSG");
   
        /// <summary>
        /// The one engine instance every callback and public method below works on.
        /// </summary>
        private FilterCore filterCore = new FilterCore();

        /// <summary>
        /// The model singleton, so state set here is shared with the rest of the client through
        /// FilterClientModel.Instance.
        /// </summary>
        public FilterClientModel ClientModel = FilterClientModel.Instance;

        public FilterClientCore()
        {
            ClientModel.PropertyChanged += ClientModel_PropertyChanged;
            // Fires on a thread-pool thread one second after construction and every second after
            // that, independent of whether Start has been called.
            dataTimer = new Timer(receivedDataTimerCallBack, null, 1000, 1000);
            ClientModel.OnBlockedContentChange = SetBlockedContent;         
            ClientModel.OnFilterResponseChange = SetResponseFiltering;
            // Only the engine flag is set; no other state changes when the model reports a network
            // block.
            ClientModel.OnNetworkBlocked = (param) => { filterCore.NetworkBlocked = param; };
            // The model's parameterless callback is raised again as this object's event with this
            // instance as sender, and only when something has subscribed.
            ClientModel.OnOverrideOrExceeded = () => { if (OnOverrideOrExceeded != null) { OnOverrideOrExceeded(this, EventArgs.Empty); } };
            ClientModel.OnApplyServerControlledItems = (serverControlledItems, processModels, defaultBehavior) =>
            {
                // Either part may be null, and each is applied only when present, so a null
                // argument leaves the engine's previous state for that part unchanged.
                if (processModels != null)
                {
                    filterCore.ApplyExcludedProgress(processModels, defaultBehavior);
                }

                if (serverControlledItems != null)
                {
                    filterCore.ApplyExcludedCert(serverControlledItems.ExcludedCerts);
                    // The first flag turns content reading on for ads or content filtering, the
                    // second only for ads; with server WithAd false, local WithAds false and
                    // ContentFilterActive true the engine receives (true, false).
                    filterCore.ApplyContentRead(serverControlledItems.WithAd || ClientModel.ClientSetting.WithAds || ClientModel.ClientSetting.ContentFilterActive, serverControlledItems.WithAd || ClientModel.ClientSetting.WithAds);
                }
            };

            ClientModel.OnApplyLimiter = (networkLimit, networkLimitTimer, networkUploadLimit, networkUploadLimitTimer) =>
            {                
                filterCore.ApplyLimiter(networkLimit, networkLimitTimer, networkUploadLimit, networkUploadLimitTimer);
            };

            // The engine asks the model for every blacklist decision and every visited URL through
            // these two handlers.
            filterCore.CheckBlackList += CheckBlackList;
            filterCore.AddVisited += AddVisited;

            // Limit-state changes from the engine go straight to the model, which also decides
            // whether they concern upload (the second argument).
            filterCore.NetworkLimitStateChanged = (state, upload) =>
            {
                ClientModel.NetworkStateChanged(state, upload);
            };

            filterCore.LogCallBack = ClientModel.LogCallBack;

            // While disconnected the requested DNS value is ignored and null is passed, so a DNS
            // setting only takes effect while the model reports a connection.
            ClientModel.OnSetDNS = (dns) =>
            {
                if (ClientModel.Connected)
                {
                    filterCore.SetDNS(dns);
                }
                else
                {
                    filterCore.SetDNS(null);
                }
            };
        }

        /// <summary>
        /// Both handlers only stop the engine; they are not subscribed anywhere shown in this
        /// class.
        /// </summary>
        private void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            if (filterCore != null)
            {
                filterCore.Stop();
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (filterCore != null)
            {
                filterCore.Stop();
            }
        }

        /// <summary>
        /// Client model değişme olayı. ViewModelde depo olmaması nedeniyle verileri taşımak için bu olay kullanılmıştır.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ClientModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each forward writes into SetupModel, which is assigned only by the SetupRequering
            // getter, so these branches expect that getter to have been read first; other property
            // names are ignored.
            if (e.PropertyName == "Status")
            {
                SetupModel.ClientSettingModel.Status = ClientModel.Status;
            }
            else if (e.PropertyName == "ServerName")
            {
                SetupModel.ClientSettingModel.SetupModel.ServerName = ClientModel.ServerName;
            }
            else if (e.PropertyName == "Connected")
            {
                SetupModel.ClientSettingModel.Connected = ClientModel.Connected;
            }
        }

        /// <summary>
        /// Saniyede bir sunucuya internet kullanımlarını iletir.
        /// </summary>
        /// <param name="state"></param>
        private void receivedDataTimerCallBack(object state)
        {
            // Any failure, including sending while not connected, is swallowed so the timer keeps
            // firing on the next second.
            try
            {
                BandWithValue bandWithValue = new BandWithValue();
                // The engine's received and sent counters are copied into one message and sent as
                // a BandwithValue message type.
                bandWithValue.ReceivedLen = filterCore.ReceivedData;
                bandWithValue.SentLen = filterCore.ReceivedDataForSend;
                ClientModel.SendMessage(bandWithValue, SocketMessages.MessageType.BandwithValue);
            }
            catch { }
        }

        /// <summary>
        /// İçerik okuma değeri ayarlar.
        /// </summary>
        /// <param name="content"></param>
        private void SetResponseFiltering(bool content)
        {
            // A true value is stored as NoFilterResponse, which is the flag the engine reads; the
            // parameter name does not change that meaning.
            filterCore.NoFilterResponse = content;
        }

        /// <summary>
        /// Visited adreslerini ekler.
        /// </summary>
        /// <param name="url"></param>
        private void AddVisited(string url)
        {
            // Called by the engine for each visited URL; the model owns the visited list.
            ClientModel.AddToVisited(url);
        }

        /// <summary>
        /// CallaTec Filter Core komponentini çalıştırır.
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            // The USB watchers are started in their own try, so a WMI failure does not prevent the
            // engine from starting.
            try
            {
                InsertWatcher();
                RemoveWatcher();
            }
            catch (Exception ex )
            {
            }
            try
            {
                // The connect runs on its own thread so Start returns right after the engine
                // starts; true therefore means the engine started, not that the server connection
                // succeeded.
                filterCore.Start();
                Thread startSR = new Thread(() => { ClientModel.Connect(); });
                startSR.Start();
                return true;
            }
            catch (Exception ex)
            {
                // False is returned only when starting the engine or the connect thread throws.
                return false;
            }
        }

        /// <summary>
        /// Engelleme sayfasını ayarlar.
        /// </summary>
        /// <param name="content"></param>
        private void SetBlockedContent(string content)
        {
            // A null, empty or whitespace-only value falls back to the built-in page below; any
            // other string is used exactly as given.
            filterCore.BlockedPageContent = string.IsNullOrWhiteSpace(content) ? "<!DOCTYPE html><html xmlns='http://www.w3.org/1999/xhtml'><head>            <link href='http://www.vendor.example/Content/site1.css' rel='stylesheet'/>" +
    "    <title>Sample Software - CallaTec Filter 2014</title></head><body style='background-image:url(http://vendor.example/images/blockedpagebg.png);'>" +
    "    <div style='margin:auto Auto; width:960px;margin-top:100px;'>" +
    "        <div style='width:860px;padding:20px;'>" +
    "            <div style='float:left;padding-right:25px;'><img src='http://vendor.example/images/logo.png' /><span style='display:block;font-family:Arial;'>" +
    "Sample Software" +
    "</span></div>" +
    "<div style='border-left:solid #fff 2px;padding-left:25px;float:left;'>" +
    "<img src='http://vendor.example/images/filterlogo.png' style='float:left;'/>" +
    "<span style='line-height:59px;display:block;font-family:Arial;float:left;padding-left:10px;font-size:160%;'>CallaTec Filter 2014</span>" +
        "                <div style='clear:both'>" +
        "                </div>" +
        "                <div style='margin:25px;width:500px;color:#fff'>" +
            "                    <h2 style='margin-bottom:20px;'>CallaTec Filter Bu İçeriği Engellemiştir.</h2>" +
            "                    <span style='color:#4f4f4f;font-size:10pt;'>" +
                "                         5651 sayılı 'İnternet Ortamında Yapılan Yayınların Düzenlenmesi ve Bu Yayınlar Yoluyla İşlenen Suçlarla Mücadele edilmesi' Hakkında Kanun gereği girmiş olduğunuz site içeriği engellenmiştir. Eğer içeriğinden emin olduğunuz bir site ise lütfen yetkiliye başvurun." +
            "                    </span><br />" +
            "                    <br />" +
            "                    <span style='font-size:10pt;font-weight:bold;'>" +
                    "                    <a style='text-decoration:none;color:#00729d;' href='http://www.vendor.example'>Sample Software</a> - " +
                    "                    <a  style='text-decoration:none;color:#00729d;' href='http://www.vendor.example/products/callatecfilter'>CallaTec Filter 2014</a>" +
                "                        </span>" +
        "                </div>" +
        "                "+
        "                                                               " +
        "                                                        " +
        "                    " +
    "</div>        </div>    </div></body></html>": content;
        }

        /// <summary>
        /// View Model için, event Handle kullanmadan çekilmiştir.
        /// </summary>
        public SetupViewModel SetupModel { get; private set; }

        /// <summary>
        /// Setup penceresinin gösterilip gösterilmeyeceğini belirler.
        /// </summary>
        public bool SetupRequering
        {
            get
            {
                // Starts as true and becomes false only when a saved setting is read and
                // decompressed successfully.
                bool requering = true;
                // Reading the property has side effects: every read reloads the file, replaces
                // ClientModel.ClientSetting and reapplies it to the engine.
                byte[] clientSetting = Utilities.FileOperations.ReadClientSetting();
              
                if (clientSetting != null)
                {
                    CallaTec.Filter.Utilities.GZip gzip = new Utilities.GZip();
                    // A non-null byte array that does not decompress to a setting lands in the
                    // default branch below.
                    var setting = gzip.Decompress<CallaTec.Filter.Client.MVVMLibrary.Models.ClientSetting>(clientSetting);
                    if (setting != null)
                    {
                        // The machine name always overrides the saved ClientName.
                        ClientModel.ClientSetting = setting;
                        ClientModel.ClientSetting.ClientName = Environment.MachineName;
                        // Sunucu kontrollü verileri işleniyor
                        ClientModel.SetServerControlledItems(ClientModel.ClientSetting.ServerControlledItem);
                        // Limitler ayarlandı
                        filterCore.ApplyLimiter(ClientModel.ClientSetting.NetworkLimit, ClientModel.ClientSetting.NetworkLimitTimer, ClientModel.ClientSetting.NetworkUploadLimit, ClientModel.ClientSetting.NetworkUploadLimitTimer);
                        // The server items, limiter and blocked page applied in this branch are
                        // applied again by the shared steps after the if, which run for all three
                        // paths.
                        SetBlockedContent(ClientModel.ClientSetting.BlockedPageHtml);
                        requering = false;
                    }
                    else
                    {
                        // Varsayılan verilerle ViewModel çalıştırıldı
                        ClientModel.ClientSetting = new CallaTec.Filter.Client.MVVMLibrary.Models.ClientSetting
                        {
                            ClientName = Environment.MachineName,
                            ClientPassword = "242424".ToMD5(),
                            MasaNo = 1,
                            ServerName = ServerFinder.find(),
                            Port = 23456,
                            BlockedPageHtml = "<html><head><title>Sample Software - Sayfa Engellendi</title></head><body>Sayfa Engellenmiştir.<body></html>",
                            ContentFilterActive = true,
                            ContentFilterBlockDefault = true,
                            Token = "",
                            UserID = 0,
                            Processes = new System.Collections.Generic.List<ProcessModel>(),
                            AllowedTlds = new System.Collections.Generic.List<String>(),                           
                            BlockedTlds = new System.Collections.Generic.List<String>(),
                            DeclineRemovable = false,
                            DNS = null,
                            FilterActive = true,
                            NetworkLimit = 0,
                            NetworkLimitTimer = 0,
                            NetworkUploadLimit = 0,
                            NetworkUploadLimitTimer = 0,
                            ServerControlledItem = null
                        };
                    }
                }
                else
                {
                    // Varsayılan verilerle ViewModel çalıştırıldı
                    ClientModel.ClientSetting = new CallaTec.Filter.Client.MVVMLibrary.Models.ClientSetting
                    {
                        ClientName = Environment.MachineName,
                        ClientPassword = "242424".ToMD5(),
                        MasaNo = 1,
                        ServerName = ServerFinder.find(),
                        Port = 23456,
                        BlockedPageHtml = "<!DOCTYPE html><html xmlns='http://www.w3.org/1999/xhtml'><head>            <link href='http://www.vendor.example/Content/site1.css' rel='stylesheet'/>" +
    "    <title>Sample Software - CallaTec Filter 2014</title></head><body style='background-image:url(http://vendor.example/images/blockedpagebg.png);'>" +
    "    <div style='margin:auto Auto; width:960px;margin-top:100px;'>" +
    "        <div style='width:860px;padding:20px;'>" +
    "            <div style='float:left;padding-right:25px;'><img src='http://vendor.example/images/logo.png' /><span style='display:block;font-family:Arial;'>" +
    "Sample Software" +
    "</span></div>" +
    "<div style='border-left:solid #fff 2px;padding-left:25px;float:left;'>" +
    "<img src='http://vendor.example/images/filterlogo.png' style='float:left;'/>" +
    "<span style='line-height:59px;display:block;font-family:Arial;float:left;padding-left:10px;font-size:160%;'>CallaTec Filter 2014</span>" +
        "                <div style='clear:both'>" +
        "                </div>" +
        "                <div style='margin:25px;width:500px;color:#fff'>" +
            "                    <h2 style='margin-bottom:20px;'>CallaTec Filter Bu İçeriği Engellemiştir.</h2>" +
            "                    <span style='color:#4f4f4f;font-size:10pt;'>" +
                "                         5651 sayılı 'İnternet Ortamında Yapılan Yayınların Düzenlenmesi ve Bu Yayınlar Yoluyla İşlenen Suçlarla Mücadele edilmesi' Hakkında Kanun gereği girmiş olduğunuz site içeriği engellenmiştir. Eğer içeriğinden emin olduğunuz bir site ise lütfen yetkiliye başvurun." +
            "                    </span><br />" +
            "                    <br />" +
            "                    <span style='font-size:10pt;font-weight:bold;'>" +
                    "                    <a style='text-decoration:none;color:#00729d;' href='http://www.vendor.example'>Sample Software</a> - " +
                    "                    <a  style='text-decoration:none;color:#00729d;' href='http://www.vendor.example/products/callatecfilter'>CallaTec Filter 2014</a>" +
                "                        </span>" +
        "                </div>" +
        "                " +
        "                                                               " +
        "                                                        " +
        "                    " +
    "</div>        </div>    </div></body></html>",
                        ContentFilterActive = true,
                        ContentFilterBlockDefault = true,
                        Token = "",
                        UserID = 0
                    };
                }
                // From here on, the loaded setting and both default settings go through the same
                // steps.
                ClientModel.ClientSetting.ClientName = Environment.MachineName;
                // Sunucu kontrollü verileri işleniyor
                ClientModel.SetServerControlledItems(ClientModel.ClientSetting.ServerControlledItem);
                //  Yetkilendirmeler yapılıyor
                ClientModel.SetTlds(ClientModel.ClientSetting.AllowedTlds, ClientModel.ClientSetting.BlockedTlds);
                // Goes through the constructor's OnSetDNS callback, so the saved DNS is applied
                // only if the model is already connected and null is applied otherwise.
                ClientModel.OnSetDNS.Invoke(ClientModel.ClientSetting.DNS);
                // Limitler ayarlandı
                filterCore.ApplyLimiter(ClientModel.ClientSetting.NetworkLimit, ClientModel.ClientSetting.NetworkLimitTimer, ClientModel.ClientSetting.NetworkUploadLimit, ClientModel.ClientSetting.NetworkUploadLimitTimer);
                // Veriler View Modele aktarıldı
                SetBlockedContent(ClientModel.ClientSetting.BlockedPageHtml);
                // A new view model is created, and subscribed to, on every read of this property.
                SetupModel = new CallaTec.Filter.Client.MVVMLibrary.ViewModels.SetupViewModel(ClientModel.ClientSetting);
                SetupModel.SetupComplete += SetupModel_SetupComplete;
                // True tells the caller that no usable saved setting was found.
                return requering;
            }
        }

        private void SignalRAppExit()
        {
        }    

        /// <summary>
        /// Setup Complete olayı, ViewModeldeki verileri Setup komponentindeki verilere aktarmakta kullanılmaktadır.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SetupModel_SetupComplete(object sender, EventArgs e)
        {
            // Events from any sender that is not a SetupViewModel are ignored.
            var model = sender as SetupViewModel;
            if (model != null)
            {
                // Saved to disk first, then made the model's current setting; the engine is not
                // reconfigured in this handler.
                Utilities.FileOperations.SaveClientSetting(model.clientSetting);
                ClientModel.ClientSetting = model.clientSetting;
            }
        }

        /// <summary>
        /// Black ve White Listlerde kontrol yapar.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="url"></param>
        /// <param name="content"></param>
        /// <param name="addAdScript"></param>
        /// <returns></returns>
        bool CheckBlackList(BLACKLISTTYPE type, string url, ref string content, bool addAdScript,bool addUrlLog, Action<bool,bool> callBlocked)
        {
            // The content is passed by reference, so the model can replace the response body the
            // engine will send; callBlocked is handed on unchanged.
            return ClientModel.QueryBlackList(type, url, ref content, addAdScript,addUrlLog, callBlocked)            ;
        }
             

        /// <summary>
        /// The signature matches a WPF HwndSourceHook. Only a device arrival starts a thread, so
        /// the UI thread is not held while a drive is removed; the volume behind lParam is copied
        /// before the hook returns. "handled" is left false, so other hooks still see the message.
        /// </summary>
        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
              // Returns at once for anything other than a device arrival that carries data.
              if (msg != UsbNatives.WM_DEVICECHANGE || wParam.ToInt32() != UsbNatives.DBT_DEVICEARRIVAL || lParam == IntPtr.Zero)
                  return IntPtr.Zero;
              // Unmanaged buffer sized for the four-int structure; the worker thread owns it and
              // frees it.
              IntPtr volume = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UsbNatives.DEV_BROADCAST_VOLUME)));
              // PtrToStructure copies the broadcast out of lParam and StructureToPtr writes that
              // copy into the new buffer, so the thread reads memory that stays valid after the
              // hook returns.
              Marshal.StructureToPtr(Marshal.PtrToStructure(lParam, typeof(UsbNatives.DEV_BROADCAST_VOLUME)), volume, false);
              Thread task = new Thread(new ThreadStart(() =>
                {
                     // The setting is read when the thread runs, not when the message arrived.
                     if (ClientModel.ClientSetting.DeclineRemovable)
                    {
                        try
                        {
                            // The original msg and wParam are passed so UsbNatives.WndProc's own
                            // checks pass; it then checks the device type in the copied buffer.
                            RemovableEnum removal = UsbNatives.WndProc(hwnd, msg, wParam, volume);
                            if (removal == RemovableEnum.RemoveOk)
                            {
                                // RemoveOk is reported as true and RemoveFail as false; NoEffect,
                                // such as a non-volume device, sends nothing.
                                ClientModel.SendMessage(true, SocketMessages.MessageType.RemovableArrived);
                            }
                            else if(removal == RemovableEnum.RemoveFail)
                            {
                                ClientModel.SendMessage(false, SocketMessages.MessageType.RemovableArrived);
                            }
                        }
                        catch { }
                    }
                    // Reached whether removal ran, threw or was skipped, because the catch above
                    // swallows any exception, so the buffer is freed once on every path.
                    Marshal.FreeHGlobal(volume);
                }));
            task.Start();
            return IntPtr.Zero;
        }

        #region USB Restriction
        void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            // Checked on each event, so changing SendUsbChanges takes effect without restarting
            // the watcher.
            if (ClientModel.ClientSetting.SendUsbChanges)
            {
                ManagementBaseObject instance = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                // The hub's Name is sent when it is a string, otherwise the fixed text Usb.
                ClientModel.SendMessage(instance["Name"] as string != null ? instance["Name"] : "Usb", SocketMessages.MessageType.UsbDeviceInserted);
            }
        }

        void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            if (ClientModel.ClientSetting.SendUsbChanges)
            {
                ManagementBaseObject instance = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                ClientModel.SendMessage(instance["Name"] as string != null ? instance["Name"] : "Usb", SocketMessages.MessageType.UsbDeviceRemoved);
            }
        }
        private void InsertWatcher()
        {
            // WITHIN 2 makes WMI poll for new Win32_USBHub instances every two seconds, so a
            // report can lag an insertion by that much.
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            ManagementEventWatcher insertWatcher = new ManagementEventWatcher(insertQuery);
            insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            insertWatcher.Start();
        }
        private void RemoveWatcher()
        {
            // Same polling as the insert watcher, but for deleted hub instances.
            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            ManagementEventWatcher removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            removeWatcher.Start();
        }
        #endregion

        /// <summary>
        /// Hata loglama suncuna CallaTec Filter komponenti hakkındaki Exception kayıtlarını yollar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="error"></param>
        public void ErrorSender(object sender, String error)
        {
            // A new binding, endpoint and client are created for each error sent.
            System.ServiceModel.BasicHttpBinding basicHttp = new System.ServiceModel.BasicHttpBinding(System.ServiceModel.BasicHttpSecurityMode.None);
            System.ServiceModel.EndpointAddress endpoint = new System.ServiceModel.EndpointAddress("http://www.vendor.example/FilterWebService.svc");
            using (CallaTec.Filter.Server.Core.WebServiceProxy.FilterWebServiceClient client = new CallaTec.Filter.Server.Core.WebServiceProxy.FilterWebServiceClient(basicHttp, endpoint))
            {
                try
                {
                    // Read inside its own try so that a missing setting sends the error with user
                    // id 0.
                    int userId ;
                    try
                    {
                        userId = ClientModel.ClientSetting.UserID;
                    }
                    catch
                    { userId = 0; }
                    client.SendError(error, userId);
                }
                // A faulted channel is aborted, so the Dispose that closes it does not throw.
                catch { client.Abort(); }
            }
        }
        /// <summary>
        /// CallaTec Filter Core Komponentini durdurur.
        /// </summary>
        public void Stop()
        {
            // Only the engine is stopped.
            filterCore.Stop();
        }
    }
}
