using System;
using System.Collections.Generic;
using System.Net;
using CallaTec.Filter.Commons;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// Asks the host whether a URL (or, for Word, the page text in content) is to be blocked. The
    /// answer comes through callBack(blocked, allowAll); the host may change content.
    /// </summary>
    public delegate bool CheckBlackListDelagate(BLACKLISTTYPE type, string url, ref string content, bool addAdScript, bool addUrlLog, Action<bool, bool> callBack);

    public delegate void AddVisitedDelegate(string url);

    /// <summary>
    /// The public face of the traffic filter for the client and the server: it holds the engine
    /// (Filter) and keeps what is applied before Start, so that it holds once the driver runs.
    /// </summary>
    public class FilterCore
    {
        private Filter filter = new Filter();
        private bool started;
        private bool withAds;
        private bool networkBlocked;
        private string dns;
        private int networkLimit;
        private int networkLimitTimer;
        private decimal networkUploadLimit;
        private int networkUploadLimitTimer;

        /// <summary>
        /// Read at each check, so it may be set or combined at any time.
        /// </summary>
        public CheckBlackListDelagate CheckBlackList;

        public FilterCore()
        {
            filter.CheckBlackList = checkBlackList;
        }

        public AddVisitedDelegate AddVisited { get => Filter.AddVisited; set => Filter.AddVisited = value; }

        public Action<bool, bool> NetworkLimitStateChanged { get => filter.NetworkLimitStateChanged; set => filter.NetworkLimitStateChanged = value; }

        /// <summary>
        /// Handed to the driver's handler at Start.
        /// </summary>
        public Action<IPEndPoint, IPEndPoint, long, string, byte, string> LogCallBack { get => filter.LogCallBack; set => filter.LogCallBack = value; }

        /// <summary>
        /// True while the content filter is off; pages are read while it is on (or ads are).
        /// </summary>
        public bool NoFilterResponse { get => Filter.NoFilterResponse; set { Filter.NoFilterResponse = value; filter.ContentRead = !value || withAds; } }

        /// <summary>
        /// The page sent with status 403 for a blocked page; empty gives the built-in one.
        /// </summary>
        public string BlockedPageContent { get => Filter.BlockedPageContent; set => Filter.BlockedPageContent = value; }

        public bool NetworkBlocked
        {
            get => networkBlocked;
            set
            {
                networkBlocked = value;
                if (started)
                    filter.NetworkBlocked = value;
            }
        }

        /// <summary>
        /// Bytes received since the last read.
        /// </summary>
        public int ReceivedData
        {
            get
            {
                var length = filter.DataLength;
                filter.DataLength -= length;
                return length;
            }
        }

        /// <summary>
        /// Bytes sent since the last read.
        /// </summary>
        public int ReceivedDataForSend
        {
            get
            {
                var length = filter.DataLengthForSend;
                filter.DataLengthForSend -= length;
                return length;
            }
        }

        /// <summary>
        /// Starts the driver, then applies what was set before. Throws when the driver cannot start.
        /// </summary>
        public void Start()
        {
            if (!filter.start())
                throw new InvalidOperationException("The traffic filter driver could not be started.");
            started = true;
            filter.ApplyLimit(networkLimit, networkLimitTimer, networkUploadLimit, networkUploadLimitTimer);
            filter.NetworkBlocked = networkBlocked;
            filter.SetDNS(dns);
        }

        public void Stop()
        {
            started = false;
            filter.stop();
        }

        public void ApplyLimiter(int networkLimit, int networkLimitTimer, decimal networkUploadLimit, int networkUploadLimitTimer)
        {
            this.networkLimit = networkLimit;
            this.networkLimitTimer = networkLimitTimer;
            this.networkUploadLimit = networkUploadLimit;
            this.networkUploadLimitTimer = networkUploadLimitTimer;
            filter.ApplyLimit(networkLimit, networkLimitTimer, networkUploadLimit, networkUploadLimitTimer);
        }

        /// <summary>
        /// Certificates whose subject is listed are not looked into.
        /// </summary>
        public void ApplyExcludedCert(List<string> excludedCerts)
        {
            filter.ClearExcludedCerts();
            foreach (var cert in excludedCerts ?? new List<string>())
            {
                filter.AddExcludeCert(cert);
            }
        }

        /// <summary>
        /// Each listed program gets its own behaviour, every other program the default one.
        /// </summary>
        public void ApplyExcludedProgress(List<ProcessModel> processes, ProcessBehaviors defaultBehavior)
        {
            ProcessManager.DefaultBehavior = defaultBehavior;
            filter.ClearExcludedProcess();
            foreach (var process in processes)
            {
                filter.AddExcludeProcess(process);
            }
        }

        /// <summary>
        /// read: page text is checked too; withAds goes with every check as addAdScript.
        /// </summary>
        public void ApplyContentRead(bool read, bool withAds)
        {
            filter.ContentRead = read;
            this.withAds = withAds;
        }

        /// <summary>
        /// DNS queries go to this server; null or empty leaves them as they are.
        /// </summary>
        public void SetDNS(string dns)
        {
            this.dns = dns;
            filter.SetDNS(dns);
        }

        private bool checkBlackList(BLACKLISTTYPE type, string url, ref string content, bool addAdScript, bool addUrlLog, Action<bool, bool> callBack)
        {
            return CheckBlackList(type, url, ref content, withAds, addUrlLog, callBack);
        }
    }
}
