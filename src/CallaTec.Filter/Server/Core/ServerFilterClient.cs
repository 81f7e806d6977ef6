/*
 * Connects the filter core to the server-side model. It pushes the effective client settings into
 * the core, answers the core's blacklist callback for URLs and page content, and passes traffic
 * logs and bandwidth counters outward. The constructor wires the core's callbacks, starts the core
 * and applies the settings; after that, setSettings runs again whenever the per-client setting
 * changes or the general setting is saved. URL decisions come from FilterQuery.CheckSite and
 * URLUtility.IsIn, and content decisions come from a regex that ParseBlockedWords builds. Results
 * go to counters on the model and to three events, whose number argument is always 0 here.
 */
using CallaTec.Filter.Core;
using CallaTec.Filter.Models;
using CallaTec.Filter.Server.Core.WebServiceProxy;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.SocketMessages;
using CallaTec.Filter.Utilities;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows;
using CallaTec.Filter.Commons;
using System.Collections.Generic;
using System.Net;
using CallaTec.Filter.Resources;
using System.ServiceModel;

namespace CallaTec.Filter.Server.Core
{
    /// <summary>
    /// Owns one FilterCore, created by a field initializer so it exists before the constructor body
    /// wires and starts it. StopFilter or the finalizer stops it.
    /// </summary>
    public class ServerFilterClient
    {
        /// <summary>
        /// Receives the counters, the connection state and the network-limit state, and its
        /// ClientSetting is watched for changes.
        /// </summary>
        FilterMasaModel FilterMasaModel;
        /// <summary>
        /// Fallback values, used when the model's per-client settings are not active.
        /// </summary>
        GeneralSettingSurrogate GeneralSetting;
        /// <summary>
        /// Pattern text built by ParseBlockedWords. The content scan runs only while this text is
        /// non-blank and a compiled regex exists.
        /// </summary>
        string BadWordExpression;
        /// <summary>
        /// Fires every second, starting one second after construction. Holding the timer in a field
        /// keeps it alive as long as this instance.
        /// </summary>
        System.Threading.Timer receivedTimer;
        /// <summary>
        /// Lookup handed to FilterQuery.CheckSite for both URL checks and content checks.
        /// </summary>
        Func<string, bool, IEnumerable<WebSiteQueryItem>> QueryFunction;
        public const string SERVICE_ADDRESS = "http://www.vendorsoft.example/FilterWebService.svc";
        Regex regExForBadwordsCompiled;
        /// <summary>
        /// Found lazily by the first log thread that sees it blank, then reused.
        /// </summary>
        string mac;
        /// <summary>
        /// Replaced as a whole by ApplyServerControlledItems.
        /// </summary>
        List<AdRegExp> AdRegExps;
        /// <summary>
        /// Raised when page content matched blocked words while default blocking is on.
        /// </summary>
        public event ContentBlockedDeclare ContentBlocked;
        public event WebSiteNotificationDelegate WebSiteNotification;
        public event TLDNotificationDelegate TLDNotification;
        public delegate void ContentBlockedDeclare(CallaTec.Filter.SocketMessages.ContentBlocked contentMessage, int masano);
        public delegate void WebSiteNotificationDelegate(bool allowed, string url, int masano);
        public delegate void TLDNotificationDelegate(string tld, string url, int masano);
        /// <summary>
        /// A null set changes nothing. Otherwise the ad expressions are stored, and the excluded
        /// certificates go straight to the core.
        /// </summary>
        public void ApplyServerControlledItems(ServerControlledItems sc)
        {
            if (sc != null)
            {
                ApplyAdRegExp(sc.AdRegExps);
                ApplyExcludedCerts(sc.ExcludedCerts);
            }
        }
        void ApplyExcludedCerts(List<string> excludedCerts)
        {
            filterCore.ApplyExcludedCert(excludedCerts);
        }
        /// <summary>
        /// Passes the process list and the chosen behavior straight to the core.
        /// </summary>
        public void ApplyExcludedProgress(List<ProcessModel> excludedProgress, ProcessBehaviors behavior)
        {
            filterCore.ApplyExcludedProgress(excludedProgress, behavior);
        }
        void ApplyAdRegExp(List<AdRegExp> adRegExps)
        {
            AdRegExps = adRegExps;
        }
        /// <summary>
        /// ClientSetting is created first because setSettings, at the end, writes into it. The
        /// blacklist, network-state and log callbacks are assigned before Start so the core has
        /// them from its first event. If Start throws, the model is left disconnected and
        /// DriverStarted stays false. setSettings still runs afterwards, so the settings object is
        /// filled either way.
        /// </summary>
        public ServerFilterClient(FilterMasaModel masaModel, GeneralSettingSurrogate generalSetting, Func<string, bool, IEnumerable<WebSiteQueryItem>> QueryFunction)
        {
            ClientSetting = new ClientSetting();
            receivedTimer = new System.Threading.Timer(new System.Threading.TimerCallback(receivedDataTimerCallBack), null, 1000, 1000);
            FilterMasaModel = masaModel;
            // Both subscriptions rerun setSettings, so later changes reach the core without any
            // further call.
            FilterMasaModel.ClientSetting.PropertyChanged += ClientSetting_PropertyChanged;
            GeneralSetting = generalSetting;
            GeneralSetting.Saved += GeneralSetting_Saved;
            filterCore.CheckBlackList = CheckBlackList;
            filterCore.NetworkLimitStateChanged = networkStateChangedCallback;
            this.QueryFunction = QueryFunction;
            try
            {
                filterCore.LogCallBack = LogCallBack;
                filterCore.Start();
                
                // Begins with every limiter value at 0; setSettings below applies the real limits.
                filterCore.ApplyLimiter(0,0, 0,0);
                DriverStarted = true;
            }
            catch 
            {
                masaModel.Connected = false;
                DriverStarted = false;
            }
            setSettings();
        }

        /// <summary>
        /// Only the state is stored on the model; the same property serves uploads and downloads.
        /// </summary>
        void networkStateChangedCallback(bool state, bool upload)
        {
            FilterMasaModel.NetworkLimitState = state;
        }

        /// <summary>
        /// Each buffer holds 1000 entries. Entries are added only through AddToAllowedSite and
        /// AddToBlockedSite, under syncObject.
        /// </summary>
        SiteBuffer<WebSiteQueryItem> BlockedSites = new SiteBuffer<WebSiteQueryItem>(1000);
        SiteBuffer<WebSiteQueryItem> AllowedSites = new SiteBuffer<WebSiteQueryItem>(1000);
        CallaTec.Filter.Core.FilterCore filterCore = new CallaTec.Filter.Core.FilterCore();

        /// <summary>
        /// Public address reported by the web service. It starts as loopback and lastIpCheck starts
        /// at construction time, so the first lookup waits until ten minutes have passed; until
        /// then, logs carry 127.0.0.1.
        /// </summary>
        string disbacakIP = "127.0.0.1";
        DateTime lastIpCheck = DateTime.Now;

        /// <summary>
        /// Each call starts a new thread, so the core's logging path never waits on the web service
        /// or the MAC lookup. The thread builds an IPLog and hands it to IPLogCallback if one is
        /// set. In that log, LocalIP is the source endpoint's address and SourceIP is the cached
        /// public address.
        /// </summary>
        internal void LogCallBack(IPEndPoint Source, IPEndPoint Remote, long ProcessID, string ProcessName, byte Direction,string url)
        {
            System.Threading.Thread t = new System.Threading.Thread(() =>
            {
                // Example: a check made 11 minutes ago gives TotalMinutes 11 > 10 and triggers a
                // refresh; a check made 9 minutes ago does not.
                if (string.IsNullOrEmpty(disbacakIP) || (DateTime.Now - lastIpCheck).TotalMinutes > 10)
                {
                    FilterWebServiceClient wsh = null;
                    try
                    {
                        var b = new BasicHttpBinding(BasicHttpSecurityMode.None);
                        var p = new EndpointAddress(SERVICE_ADDRESS);
                        wsh = new FilterWebServiceClient(b, p);
                        // Uses a plain HTTP binding without security. The channel is closed only
                        // if it is still open after the call.
                        wsh.Open();
                        disbacakIP = wsh.GetMyIP();
                        if (wsh.State == System.ServiceModel.CommunicationState.Opened)
                        {
                            wsh.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // If the lookup fails, the channel is aborted, the previous address is kept
                        // and only null falls back to loopback. The timestamp below is updated in
                        // both cases, so a failure is not retried for another 10 minutes.
                        wsh?.Abort();
                        disbacakIP = disbacakIP != null ? disbacakIP : "127.0.0.1";
                    }
                    lastIpCheck = DateTime.Now;
                }
                // A blank MAC is looked up again on every log until a value is found.
                if (string.IsNullOrWhiteSpace(mac))
                {
                    NetworkUtility netUtil = new NetworkUtility();
                    mac = netUtil.GetMACAddressPrefered();    
                }

                IPLog log = new IPLog()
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
                };

                IPLogCallback?.Invoke(log);
            }
            );
            t.Start();
            
        }

        /// <summary>
        /// Called with each IPLog on that log's background thread. Only code inside the assembly
        /// can set it.
        /// </summary>
        public Action<IPLog> IPLogCallback { get; internal set; }

        /// <summary>
        /// Any property change on the per-client settings rebuilds the effective settings.
        /// </summary>
        private void ClientSetting_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            setSettings();
        }
        /// <summary>
        /// Builds the effective settings, then pushes them to the core. When SettingsActive is set,
        /// the per-client values are used. Otherwise the general settings are used, with all four
        /// network-limit values forced to 0.
        /// </summary>
        private void setSettings()
        {
            if (FilterMasaModel.ClientSetting.SettingsActive)
            {
                ClientSettingModel c = FilterMasaModel.ClientSetting;
                this.ClientSetting.ContentFilterActive = c.ContentFilterActive;
                this.ClientSetting.DefaultBlock = c.DefaultBlock;
                this.ClientSetting.FilterActive = c.FilterActive;
                this.ClientSetting.NetworkLimit = c.NetworkLimit;
                this.ClientSetting.NetworkLimitTimer = c.NetworkLimitTimer;
                this.ClientSetting.NetworkUploadLimit = c.NetworkUploadLimit;
                this.ClientSetting.NetworkUploadLimitTimer = c.NetworkUploadLimitTimer;
                
            }
            else
            {
                this.ClientSetting.ContentFilterActive = GeneralSetting.ContentFilterActive;
                this.ClientSetting.DefaultBlock = GeneralSetting.ContentFilterBlock;
                this.ClientSetting.FilterActive = GeneralSetting.Active;
                this.ClientSetting.NetworkLimit = 0;
                this.ClientSetting.NetworkLimitTimer = 0;
                this.ClientSetting.NetworkUploadLimit = 0;
                this.ClientSetting.NetworkUploadLimitTimer = 0;
                
            }
            

           
            applyFilterCoreSettings();
        }

        private void applyFilterCoreSettings()
        {
            // Connected mirrors FilterActive only after a successful start, so a failed driver
            // keeps the model disconnected.
            if (DriverStarted)
            {
                FilterMasaModel.Connected = this.ClientSetting.FilterActive;
            }
            // Content reading follows the content-filter switch. The limiter gets the download and
            // upload limits with their timers, which are all 0 unless per-client settings are
            // active.
            filterCore.ApplyContentRead(this.ClientSetting.ContentFilterActive, false);
            filterCore.ApplyLimiter(this.ClientSetting.NetworkLimit, this.ClientSetting.NetworkLimitTimer, this.ClientSetting.NetworkUploadLimit,this.ClientSetting.NetworkUploadLimitTimer);
        }
        /// <summary>
        /// Saving the general settings reapplies them. This changes the result only while
        /// per-client settings are inactive, since only that branch reads GeneralSetting.
        /// </summary>
        private void GeneralSetting_Saved(object sender, EventArgs e)
        {
            setSettings();
        }

        /// <summary>
        /// Effective settings, read by CheckBlackList and rewritten by every setSettings call.
        /// </summary>
        private ClientSetting ClientSetting { get; set; }

        /// <summary>
        /// Runs on a thread-pool thread every second and does nothing when no WPF Application
        /// exists. BandWidthDataReceived is raised on the timer thread, while the model update is
        /// sent to the UI dispatcher. Any failure of that dispatch is swallowed, so the timer keeps
        /// firing.
        /// </summary>
        private void receivedDataTimerCallBack(object state)
        {
            if (System.Windows.Application.Current != null)
            {
                var rcvdta = filterCore.ReceivedData;
                var rcvdtaSend = filterCore.ReceivedDataForSend;

                if (BandWidthDataReceived != null)
                {
                    BandWidthDataReceived(rcvdta, rcvdtaSend);
                }
                try
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => { FilterMasaModel.AddReceivedData(rcvdta, rcvdtaSend); });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Receives the two counters read from the core each second.
        /// </summary>
        public Action<int, int> BandWidthDataReceived { get; set; }

        /// <summary>
        /// True only after Start and the first limiter call have both returned.
        /// </summary>
        public bool DriverStarted { get; set; }

        /// <summary>
        /// Stops the core if the instance is collected without an explicit StopFilter. StopFilter
        /// swallows errors, so neither path passes an exception on.
        /// </summary>
        ~ServerFilterClient()
        {
            StopFilter();
        }

        public void StopFilter()
        {
            try
            {
                filterCore.Stop();
            }
            catch
            {
            }
        }

        public void SetBlockedPageContent(string content)
        {
            // Null, empty or whitespace text installs the built-in blocked page. Any other text is
            // stored as given, without checking it as HTML.
            filterCore.BlockedPageContent = string.IsNullOrWhiteSpace( content) ? "<!DOCTYPE html><html xmlns='http://www.w3.org/1999/xhtml'>" +
                "<head>" +
                "            <link href='http://www.vendorsoft.example/Content/site1.css' rel='stylesheet'/>" +
                "    <title>Vendorsoft - CallaTec Filter 2014</title>" +
                "</head>" +
                "<body style='background-image:url(http://vendorsoft.example/images/blockedpagebg.png);'>" +
                "    <div style='margin:auto Auto; width:960px;margin-top:100px;'>" +
                "        <div style='width:860px;padding:20px;'>" +
                "            <div style='float:left;padding-right:25px;'><img src='http://vendorsoft.example/images/logo.png' /><span style='display:block;font-family:Arial;'>Vendorsoft</span></div>" +
                "<div style='border-left:solid #fff 2px;padding-left:25px;float:left;'>" +
                "<img src='http://vendorsoft.example/images/filterlogo.png' style='float:left;'/><span style='line-height:59px;display:block;font-family:Arial;float:left;padding-left:10px;font-size:160%;'>" +
                    "CallaTec Filter 2014" +
            "</span>" +
                "                <div style='clear:both'>" +
                "                </div>" +
                "                <div style='margin:25px;width:500px;color:#fff'>" +
                "                    <h2 style='margin-bottom:20px;'>" +
                "CallaTec Filter Bu İçeriği Engellemiştir." +
                "</h2>" +
                "                    <span style='color:#4f4f4f;font-size:10pt;'>" +
                "                         5651 sayılı 'İnternet Ortamında Yapılan Yayınların Düzenlenmesi ve Bu Yayınlar Yoluyla İşlenen Suçlarla Mücadele edilmesi' Hakkında Kanun gereği girmiş olduğunuz site içeriği engellenmiştir. Eğer içeriğinden emin olduğunuz bir site ise lütfen yetkiliye başvurun." +
                "                    </span><br />" +
                "                    <br />" +
                "                    <span style='font-size:10pt;font-weight:bold;'>" +
                "                    <a style='text-decoration:none;color:#00729d;' href='http://www.vendorsoft.example'>Vendorsoft</a> -" +
                "                     <a  style='text-decoration:none;color:#00729d;' href='http://www.vendorsoft.example/products/callatecfilter'>CallaTec Filter 2014</a>" +
                    "                        </span>" +
                "                </div>" +
                "                " +
                "                " +
                "                " +
                "                " +
                "                " +
                "                " +
                "                " +
                "                " +
                "                " +
                "                " +
                "</div>" +
                "        </div>" +
                "    </div>" +
                "</body>" +
                "</html>" : content;
        }

        /// <summary>
        /// Pagenin Taranması
        /// </summary>
        /// <param name="url">Receiving Site</param>
        /// <param name="content">Receiving Content. Empty For Url Checking</param>
        bool CheckBlackList(BLACKLISTTYPE RequestType, string url, ref string content, bool addAdsScript, bool addUrlLog, Action<bool, bool> callBack)
        {
            // Answers the core in two ways. callBack receives the block flag plus a second flag
            // that is always false, and the return value matches the flag. With the filter off,
            // nothing is checked. A URL request is looked up only while the model is connected.
            // Any other request that has both a URL and content goes through the word scan.
            if (!ClientSetting.FilterActive)
            {
                callBack(false, false);
                return false;
            }
            bool block = false;
            bool allowAll = false;
            string finded = "";
            var checkResult = UrlCheckResposeEnum.NotFound;
            // A URL request with a blank URL fits neither branch and reaches the final else, which
            // allows it.
            if (!string.IsNullOrWhiteSpace(url) && RequestType == BLACKLISTTYPE.Url)
            {
                if (FilterMasaModel.Connected)
                {
                    // Counted before the lookup, so every connected URL check adds one whether or
                    // not it is decided here.
                    FilterMasaModel.SiteCheckedCount++;

                    // Only its Url is read again, by the fallback below.
                    BlackListQuery remote = new BlackListQuery();
                    remote.QueryType = BlackListQueryTypeEnum.URL;
                    remote.Url = url;
                    remote.Content = "";

                    // finded, filled by CheckSite, is what the notifications report instead of
                    // url. An explicit Blocked or Allowed answer decides immediately; any other
                    // answer leaves block false.
                    checkResult = FilterQuery.CheckSite(url, out finded, QueryFunction);
                    block = checkResult == UrlCheckResposeEnum.Blocked;
                    if (checkResult == UrlCheckResposeEnum.Blocked || checkResult == UrlCheckResposeEnum.Allowed)
                    {
                        callBack(block, false);
                        if (WebSiteNotification != null)
                            WebSiteNotification(!block, finded, 0);
                        if (block)
                        {
                            FilterMasaModel.SiteBlockedCount++;
                        }
                        else
                        {
                            FilterMasaModel.SiteAllowedCount++;
                        }
                        return block;
                    }
                    else if (checkResult == UrlCheckResposeEnum.NotFound)
                    {
                        string resultTld = "";
                        // A NotFound answer falls back to URLUtility.IsIn with false. A hit blocks
                        // and raises TLDNotification with the returned ending. A miss leaves block
                        // false for the final callback.
                        block = URLUtility.IsIn(remote.Url, false, out resultTld);
                        if (block)
                        {
                            callBack(block, false);
                            if (TLDNotification != null)
                                TLDNotification(resultTld, finded, 0);
                            FilterMasaModel.SiteBlockedCount++;
                            return block;
                        }
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(url))
            {
                if (this.ClientSetting.ContentFilterActive)
                {

                    var checks = FilterQuery.CheckSite(url, out finded, QueryFunction);
                    if (checks != UrlCheckResposeEnum.Allowed)
                    {
                        if (!string.IsNullOrWhiteSpace(BadWordExpression) && regExForBadwordsCompiled != null)
                        {
                            // Content is lower-cased to match the lower-cased words in the
                            // pattern. Example: with the pattern \b(foo)\b, 'FOO bar' matches once
                            // and 'food' does not match.
                            var matches = regExForBadwordsCompiled.Matches(content.ToLowerInvariant());
                            // A match blocks only when DefaultBlock is set. With DefaultBlock off,
                            // matches are neither reported nor blocking.
                            block = matches.Count > 0 && ClientSetting.DefaultBlock;
                            string resultTld = "";
                            block = block && !(checks == UrlCheckResposeEnum.Allowed);
                            // The report lists each match's text, so a word found three times
                            // appears three times. Allowed is false because block is always true
                            // in this branch.
                            if (ClientSetting.DefaultBlock && matches.Count > 0 && checks != UrlCheckResposeEnum.Allowed)
                            {
                                var cm = new CallaTec.Filter.SocketMessages.ContentBlocked();
                                cm.BlockedWords = new List<BlockedWordMessage>();
                                cm.Allowed = !block;
                                cm.Url = url;
                                cm.FindedURL = finded;
                                foreach (Match item in matches)
                                {
                                    cm.BlockedWords.Add(new BlockedWordMessage() { ID = 0, MatchWholeWord = false, Word = item.Groups[0].Value });
                                }
                                if(ContentBlocked != null)
                                ContentBlocked(cm, 0);
                            }

                            // If IsIn(url, true) hits, the page is allowed, TLDNotification is
                            // raised and SiteBlockedCount is increased. Otherwise block stays true
                            // and the final callback blocks the page.
                            if (block)
                            {


                                // A page under an allowed domain ending passes, as on the stations.
                                if (checks != UrlCheckResposeEnum.Allowed && URLUtility.IsIn(url, true, out resultTld))
                                {
                                    callBack(false, false);
                                    if (TLDNotification != null)
                                        TLDNotification(resultTld, finded, 0);
                                    FilterMasaModel.SiteBlockedCount++;
                                    return false;
                                }
                            }
                            else
                            {
                                block = false;
                            }
                        }
                    }
                }
            }
            else
            {
                block = false;
            }
            // Common exit for every path not decided above. allowAll is never set, so the second
            // flag is false.
            callBack(block, allowAll);
            return block;
        }

        object syncObj = new object();
        /// <summary>
        /// Adds a site only when no buffered entry has the same WebSite, so repeated decisions for
        /// one address keep a single entry.
        /// </summary>
        void AddToAllowedSite(WebSiteQueryItem site)
        {
            lock (syncObject)
            {

                var s = AllowedSites.Where(c => c.WebSite == site.WebSite).Take(1).SingleOrDefault();
                if (s == null)
                {
                    AllowedSites.AddTo(site);
                }
            }
        }
        void AddToBlockedSite(WebSiteQueryItem site)
        {
            lock (syncObject)
            {
                var s = BlockedSites.Where(c => c.WebSite == site.WebSite).Take(1).SingleOrDefault();
                if (s == null)
                {
                    BlockedSites.AddTo(site);
                }
            }
        }

        /// <summary>
        /// Guards both site buffers, for adds and for lookups.
        /// </summary>
        object syncObject = new object();

        /// <summary>
        /// Aktif edilecek regex bozulmuş kelimeleri
        /// </summary>
        /// <param name="blockWords"></param>
        public void ParseBlockedWords(List<CallaTec.Filter.SocketMessages.BlockedWordMessage> blockWords)
        {
            // Splits the words by MatchWholeWord, then lower-cases and escapes each word and joins
            // each group with '|'. Whole words are wrapped in \b(...)\b, and the two groups become
            // alternatives. Example: 'Foo' as a whole word and 'a.b' as a partial word give
            // \b(foo)\b|(a\.b), so 'food' does not match but 'xa.by' does. A null list throws from
            // Where.
            var wholeWordString = "";
            var notWholeWordString = "";

            var wholeWordExpression = "";
            var notherThanWholeWordExpression = "";
            wholeWordString = string.Join("|", blockWords.Where(u => u.MatchWholeWord == true).Select(u => Regex.Escape(u.Word.ToLowerInvariant())).ToArray());
            notWholeWordString = string.Join("|", blockWords.Where(u => u.MatchWholeWord == false).Select(u => Regex.Escape(u.Word.ToLowerInvariant())).ToArray());

            if(!string.IsNullOrWhiteSpace( wholeWordString))
            {
                wholeWordExpression = @"\b(" + wholeWordString + @")\b";
            }
            if (!string.IsNullOrWhiteSpace(notWholeWordString))
            {
                notherThanWholeWordExpression = "(" + notWholeWordString + ")";
            }

            if(!string.IsNullOrWhiteSpace( notherThanWholeWordExpression) && !string.IsNullOrWhiteSpace( wholeWordExpression))
            {
                BadWordExpression = wholeWordExpression + "|" + notherThanWholeWordExpression;
            }
            else if(!string.IsNullOrWhiteSpace( notherThanWholeWordExpression))
            {
                BadWordExpression = notherThanWholeWordExpression;
            }
            else if(!string.IsNullOrWhiteSpace( wholeWordExpression))
            {
                BadWordExpression = wholeWordExpression;
            }
            else
            {
                BadWordExpression = "";
            }

            // An empty list empties BadWordExpression, which turns the word scan off; the old
            // compiled regex is left unused. The pattern is compiled because it runs against every
            // scanned page.
            if(!string.IsNullOrWhiteSpace( BadWordExpression))
            {
                regExForBadwordsCompiled = new Regex(@BadWordExpression, RegexOptions.Compiled);
            }
        }

        /// <summary>
        /// Picks the allowed or the blocked buffer and returns its entries whose WebSite starts
        /// with Address. Example: 'news' returns both 'news' and 'newsroom/x'.
        /// </summary>
        List<WebSiteQueryItem> GetSitesFromChache(string Address, bool Allowed)
        {
            List<WebSiteQueryItem> result = new List<WebSiteQueryItem>();
            if (Allowed)
            {
                result = GetAllowedSiteBuffer(Address);
            }
            else
            {
                result = GetBlockSiteBuffer(Address);
            }
            return result;
        }
        /// <summary>
        /// The prefix test is case-sensitive. ToList copies the matches inside the lock, so callers
        /// enumerate the copy without holding the lock.
        /// </summary>
        List<WebSiteQueryItem> GetBlockSiteBuffer(string url)
        {
            lock (syncObject)
            {
                return BlockedSites.Where(u => u.WebSite.StartsWith(url)).ToList();
            }
        }
        List<WebSiteQueryItem> GetAllowedSiteBuffer(string url)
        {
            lock (syncObject)
            {
                return AllowedSites.Where(u => u.WebSite.StartsWith(url)).ToList();
            }
        }
    }
    /// <summary>
    /// Snapshot of the effective settings. setSettings fills it, and CheckBlackList and the core
    /// configuration read it.
    /// </summary>
    class ClientSetting
    {
        /// <summary>
        /// İçeriklerin taranarak filtreleme yapılması için gereklidir.
        /// </summary>
        public bool ContentFilterActive { get; set; }
        /// <summary>
        /// İçeriğin varsayılan engellenmesi durumu ayarı.
        /// </summary>
        public bool DefaultBlock { get; set; }
        /// <summary>
        /// When off, CheckBlackList allows everything without any lookup. After a successful start,
        /// it also shows the model as disconnected.
        /// </summary>
        public bool FilterActive { get; set; }
        /// <summary>
        /// The four limit values go to ApplyLimiter in the order they are declared here. Only the
        /// upload limit is a decimal.
        /// </summary>
        public int NetworkLimit { get; set; }
        public int NetworkLimitTimer { get; set; }
        public decimal NetworkUploadLimit { get; set; }
        public int NetworkUploadLimitTimer { get; set; }
    }
}
