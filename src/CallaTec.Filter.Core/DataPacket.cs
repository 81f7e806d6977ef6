using System;
using System.Text;
using nfapinet;
using pfapinet;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// A filtered connection as tcpConnected saw it.
    /// </summary>
    class ConnectionInfo
    {
        public NF_TCP_CONN_INFO TCPINFO { get; set; }
        public bool Checked { get; set; }
        public ulong ConnectionId { get; set; }
        /// <summary>
        /// The block page went out on this connection, which it closes (Connection: close).
        /// </summary>
        public bool Blocked { get; set; }
    }

    /// <summary>
    /// One HTTP object of a connection's queue and its blacklist check: a request (or the fake
    /// request standing for a page's request) is checked by its URL, a text/html response by its
    /// text when ContentRead is set; any other response passes. Finished is raised once the answer
    /// is in, and the queue then calls Send in order.
    /// </summary>
    class DataPacket
    {
        private bool blocked;
        private bool contentChanged;
        private string codec;
        private object syncObj = new object();
        private System.Threading.ManualResetEventSlim answered = new System.Threading.ManualResetEventSlim();

        public PFHeader Header { get; set; }
        public PFObject Clone { get; set; }
        public string Content { get; set; }
        public string URL { get; set; }
        public HttpType HttpType { get; set; }
        public CheckBlackListDelagate CheckBlackList { get; set; }
        public bool FirstRequest { get; set; }
        public bool FakeRequest { get; set; }
        public bool ContentRead { get; set; }
        public ConnectionInfo ConnectionInfo { get; set; }
        public bool QueryCompleted { get; private set; }
        public bool Sended { get; set; }
        /// <summary>
        /// A page's fake request: the page's words are checked once its site has its answer.
        /// </summary>
        public DataPacket Request { get; set; }

        public event EventHandler Finished;

        public void StartCheckBlockList()
        {
            try
            {
                if (HttpType == HttpType.Request)
                {
                    var content = Content;
                    CheckBlackList(BLACKLISTTYPE.Url, URL, ref content, false, FirstRequest, (block, allowAll) =>
                    {
                        if (!block && Filter.AddVisited != null)
                            Filter.AddVisited(URL);
                        completed(block);
                    });
                    return;
                }
                var contentType = Header["Content-Type"];
                if (ContentRead && contentType != null && CompiledRegexs.TextHtmlRegExp.IsMatch(contentType))
                {
                    // "text/html; charset=utf-8" gives the codec "utf-8"; without one it is detected.
                    var charset = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                    codec = charset < 0 ? null : contentType.Substring(charset + 8);
                    var contentEncoding = Header["Content-Encoding"];
                    var page = Filter.loadStringWithCodec(Clone.getStream(2), ref codec, contentEncoding != null && contentEncoding.Contains("gzip"));
                    var content = page;
                    Request?.answered.Wait();
                    CheckBlackList(BLACKLISTTYPE.Word, URL, ref content, false, false, (block, allowAll) =>
                    {
                        Content = content;
                        contentChanged = content != page;
                        completed(block);
                    });
                    return;
                }
            }
            catch
            {
                // A failed check must not hold the connection: the object goes on as not blocked.
            }
            completed(false);
        }

        private void completed(bool block)
        {
            lock (syncObj)
            {
                if (QueryCompleted)
                    return;
                blocked = block;
                QueryCompleted = true;
            }
            answered.Set();
            if (Finished != null)
                Finished(this, EventArgs.Empty);
        }

        /// <summary>
        /// Posts the object (with the changed text, if the check changed it), or the block page in
        /// its place. A fake request posts nothing of its own: its request went out already and its
        /// response has its own packet.
        /// </summary>
        public void Send(ulong id)
        {
            if (ConnectionInfo != null && ConnectionInfo.Blocked)
                return;
            if (blocked)
            {
                if (ConnectionInfo != null)
                    ConnectionInfo.Blocked = true;
                Filter.postBlockHttpResponse(id);
                return;
            }
            if (FakeRequest)
                return;
            if (contentChanged)
            {
                // The text is written back plain, so a gzip coding no longer applies.
                Filter.saveString(Clone.getStream(2), Content, true, codec);
                Header.Remove("Content-Encoding");
                Header["Content-Length"] = Encoding.GetEncoding(codec).GetByteCount(Content).ToString();
                PFAPI.pf_writeHeader(Clone.getStream(1), Header);
            }
            var obj = Clone;
            PFAPI.pf_postObject(id, ref obj);
        }
    }
}
