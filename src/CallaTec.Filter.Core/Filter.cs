using System;
using System.Collections;         // for Hashtable
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CallaTec.Filter.Commons;
using nfapinet;    // for NF_RULE and NF_BUFFER classes
using pfapinet;    // for wrapper functions
using CallaTec.Filter.Core;
using System.Collections.Concurrent;

namespace CallaTec.Filter.Core
{
    /// <summary>
    /// Protocol filter callbacks: registers connections, rewrites request headers, and hands HTTP
    /// requests and responses to per-connection queues for blacklist checks.
    /// </summary>
    class Filter : PFEventsDefault, IDisposable
    {
        /// <summary>
        /// Per-connection queues keyed by connection id.
        /// </summary>
        private ConcurrentDictionary<ulong, FilterQueuItem> filterQue;
        private NFEventHandler handler;
        private List<ProcessModel> excludedProcess = new List<ProcessModel>();
        private List<string> excludedCerts = new List<string>();
        /// <summary>
        /// Connection id to ConnectionInfo; a missing key reads as null. Driver threads add and
        /// remove at once, so writes go through the synchronized wrapper.
        /// </summary>
        Hashtable mConnections = Hashtable.Synchronized(new Hashtable());
        Hashtable m_params = new Hashtable();
        object syncObj = new object();
        public Filter()
        {
            var processors = Environment.ProcessorCount * 2;
            // Concurrency level is twice the core count (8 on 4 cores), with room for 500
            // connection queues before resizing.
            filterQue = new ConcurrentDictionary<ulong, FilterQueuItem>(processors, 500);
        }

        #region pfapinet wrapper function implementation

        public override NF_STATUS tcpSetConnectionState(ulong id, int suspended)
        {
            // Every connection state change is accepted.
            return NF_STATUS.NF_STATUS_SUCCESS; // always allow connections
        }

        public override void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
            // Only connections with direction 2 get their process looked up and HTTP filters
            // added.
            if (pConnInfo.direction == 2)
            {
                
                var processname = nfapinet.NFAPI.nf_getProcessName(pConnInfo.processId);
                if (!string.IsNullOrWhiteSpace(processname))
                { 
                    // nf_getProcessName gives a full path; only the file name is matched, e.g.
                    // "C:\\x\\app.exe" becomes "app.exe".
                    processname = Path.GetFileName(processname);    
                }

                var proc_behavior = ProcessManager.GetProcessBehaviorOrDefault(processname); 


                if (proc_behavior == ProcessBehaviors.Monitor)
                { 
                    // Hashtable.Add throws on a duplicate id; entries are removed only in
                    // tcpClosed.
                    mConnections.Add(id, new ConnectionInfo() { TCPINFO = pConnInfo, Checked = false, ConnectionId = id });
                    PFAPI.pf_addFilter(id, PF_FilterType.OBJ_HTTP_REQUEST, PF_FilterFlags.HTTP_FLAG_METHOD_GET | PF_FilterFlags.HTTP_FLAG_URL | PF_FilterFlags.HTTP_FLAG_METHOD_POST, PF_OpTarget.PF_OP_TARGET_KEEP_ALIVE, PF_FilterType.OBJ_NONE);
                    PFAPI.pf_addFilter(id, PF_FilterType.OBJ_HTTP_RESPONSE, PF_FilterFlags.HTTP_RESPONSE_FLAG_CONTENT_TYPE | PF_FilterFlags.HTTP_RESPONSE_FLAG_STATUS_CODE, PF_OpTarget.PF_OP_TARGET_KEEP_ALIVE, PF_FilterType.OBJ_NONE);



                } 
                else if (proc_behavior == ProcessBehaviors.Blocked)
                {
                    // For a blocked process the flag is set to NF_BLOCK and a matching TCP
                    // process rule is registered.
                    pConnInfo.filteringFlag = (uint)nfapinet.NF_FILTERING_FLAG.NF_BLOCK;
                    RuleManeger.AddProcessRule(0, 0,pConnInfo.processId, pConnInfo.filteringFlag, (int)ProtocolType.Tcp, 1);
                }
            }


            // Added for every connection, whatever its direction or process behavior.
            PFAPI.pf_addFilter(id, PF_FilterType.OBJ_ALL, PF_FilterFlags.TCP_FLAG_CONNECTING | PF_FilterFlags.TCP_FLAG_INBOUND, PF_OpTarget.PF_OP_TARGET_KEEP_ALIVE, PF_FilterType.OBJ_NONE);
        }

        internal void SetDNS(string DNS)
        {
            if (handler != null)
            {
                handler.DNS = DNS;
            }
        }

        public override void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
            mConnections.Remove(id);
        }

        public static string loadUTF8String(PFStream pStream, bool seekToBegin)
        {
            return loadUTF8String(pStream, seekToBegin, false);
        }


        /// <summary>
        /// codec is read and written: only the part before the first ';' is used as the encoding
        /// name. An unknown name throws in GetEncoding and detection is used instead. On return
        /// codec holds the WebName, e.g. "utf-8"; an empty stream sets it to null and returns "".
        /// </summary>
        public static string loadStringWithCodec(PFStream pStream, ref string codec, bool deCompress)
        {
            if (pStream == null || pStream.size() == 0)
            {
                codec = null;
                return "";
            }

            byte[] chars = new byte[pStream.size()];
            Encoding encoding = null;

            if (deCompress)
            {
                unsafe
                {
                    fixed (byte* pChars = chars)
                    {
                        pStream.read((IntPtr)pChars, (uint)(pStream.size()));
                        byte[] decp = Decompress(chars);
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(codec))
                            {
                                encoding = Encoding.GetEncoding(codec.Split(';')[0]);
                            }
                            else
                            {
                                encoding = DetectEncode.detectTextEncoding(decp, 10000);
                            }
                        }
                        catch (Exception ex)
                        {
                            encoding = DetectEncode.detectTextEncoding(decp, 10000);
                        }
                        
                        codec = encoding.WebName;
                        
                        return encoding.GetString(decp);
                    }
                }
            }
            else
            {
                // Only the uncompressed path rewinds the stream before reading.
                pStream.seek(0, 0);
                unsafe
                {
                    fixed (byte* pChars = chars)
                    {
                        pStream.read((IntPtr)pChars, (uint)(pStream.size()));

                        try
                        {
                            if (!string.IsNullOrWhiteSpace(codec))
                            {
                                encoding = Encoding.GetEncoding(codec.Split(';')[0]);
                            }
                            else
                            {
                                encoding = DetectEncode.detectTextEncoding(chars, 10000);
                            }
                        }
                        catch (Exception ee)
                        {
                            encoding = DetectEncode.detectTextEncoding(chars, 10000);
                        }
                        
                        codec = encoding.WebName;
                        
                        return encoding.GetString(chars);
                    }
                }
            }
        }

        public static string loadUTF8String(PFStream pStream, bool seekToBegin, bool deCompress)
        {
            if (pStream == null || pStream.size() == 0)
                return "";

            byte[] chars = new byte[pStream.size() + 1];
            uint read = 0;

            if (seekToBegin)
                pStream.seek(0, 0);

            if (deCompress)
            {
                unsafe
                {
                    fixed (byte* pChars = chars)
                    {
                        read = pStream.read((IntPtr)pChars, (uint)(pStream.size()));
                        byte[] decp = Decompress(chars);
                        var encoding = new UTF8Encoding();
                        return encoding.GetString(decp);
                    }
                }
            }
            else
            {
                unsafe
                {
                    fixed (byte* pChars = chars)
                    {
                        read = pStream.read((IntPtr)pChars, (uint)(pStream.size()));
                        chars[read] = 0;

                        return Encoding.UTF8.GetString(chars);        
                            
                    }
                }
            }
        }



        public static string loadUnicodeString(PFStream pStream, bool seekToBegin)
        {
            return loadUnicodeString(pStream, seekToBegin, false);
        }

        public static string loadUnicodeString(PFStream pStream, bool seekToBegin, bool deCompress)
        {
            if (pStream == null || pStream.size() == 0)
                return "";

            // Two spare bytes hold a zero UTF-16 unit written after the data.
            byte[] chars = new byte[pStream.size() + 2];
            uint read = 0;

            if (seekToBegin)
                pStream.seek(0, 0);
            unsafe
            {

                fixed (byte* pChars = chars)
                {
                    read = pStream.read((IntPtr)pChars, (uint)(pStream.size()));
                    chars[read] = 0;
                    chars[read + 1] = 0;

                    var desp = new byte[1];

                    if (deCompress)
                        desp = Decompress(chars);


                    string retVal = "";

                    if (!deCompress)
                        retVal = System.Text.Encoding.Unicode.GetString(chars);
                    else
                        retVal = System.Text.Encoding.Unicode.GetString(desp);

                    return retVal;
                }
            }
        }

        public static string loadString(PFStream pStream, bool seekToBegin)
        {
            return loadString(pStream, seekToBegin, false);
        }

        /// <summary>
        /// Each byte becomes the char with the same value (0–255), with no decoding. With
        /// deCompress the result length follows the gzip output, not the bytes read.
        /// </summary>
        public static string loadString(PFStream pStream, bool seekToBegin, bool deCompress)
        {
            if (pStream == null || pStream.size() == 0)
                return "";

            byte[] chars = new byte[pStream.size()];
            uint read = 0;

            if (seekToBegin)
                pStream.seek(0, 0);

            unsafe
            {
                fixed (byte* pChars = chars)
                {
                    read = pStream.read((IntPtr)pChars, (uint)(pStream.size()));


                    var desp = new byte[1];


                    if (deCompress)
                        desp = Decompress(chars);


                    char[] strChar = new char[read];

                    if (!deCompress)
                    {
                        for (long i = 0; i < read; ++i)
                        {
                            strChar[i] = (char)chars[i];
                        }
                    }
                    else
                    {
                        strChar = new char[desp.Length];

                        for (int i = 0; i < desp.Length; ++i)
                        {
                            strChar[i] = (char)desp[i];
                        }
                    }


                    return new string(strChar);
                }
            }
        }

        /// <summary>
        /// Reads gzip only; data in any other format makes GZipStream throw.
        /// </summary>
        public static byte[] Decompress(byte[] data)
        {
            byte[] retVal;
            using (var msi = new MemoryStream())
            {
                using (var msr = new MemoryStream(data))
                {
                    using (var gs = new System.IO.Compression.GZipStream(msr, CompressionMode.Decompress))
                    {
                        gs.CopyTo(msi);
                    }
                }

                retVal = msi.ToArray();
            }

            return retVal;
        }

        public static bool saveString(PFStream pStream, string s, bool clearStream)
        {
            return saveString(pStream, s, clearStream, null);
        }


        /// <summary>
        /// Writes one byte at a time and stops with false at the first short write, leaving what
        /// was already written in the stream.
        /// </summary>
        public static bool saveString(PFStream pStream, byte[] bytes,bool clearStream)
        {
            if (pStream == null)
                return false;

            if (clearStream)
                pStream.reset();

            unsafe
            {
                foreach (byte bts in bytes)
                {
                    {
                        byte pbyte = bts;
                        if (pStream.write((IntPtr)(&pbyte), 1) < 1)
                            return false;
                    }
                }
            }

            return true;
        }

        public static bool saveString(PFStream pStream, string s, bool clearStream, string encode)
        {
            if (pStream == null)
                return false;

            if (clearStream)
                pStream.reset();

            unsafe
            {
                // With no encoding name ASCII is used, so characters outside it are written as
                // '?'.
                foreach (byte letter in (string.IsNullOrWhiteSpace(encode) ? System.Text.Encoding.ASCII : System.Text.Encoding.GetEncoding(encode)).GetBytes(s))
                {
                    {
                        byte pletter = letter;
                        if (pStream.write((IntPtr)(&pletter), 1) < 1)
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// First space-separated token of stream 0, e.g. "GET" from "GET /index HTTP/1.1"; "" when
        /// the stream is empty.
        /// </summary>
        public string getType(PFObject pObject)
        {
            string temp = loadString(pObject.getStream(0), true);

            if (temp != null && !string.IsNullOrWhiteSpace(temp))
            {
                string[] strs = temp.Split(new char[] { ' ' });

                if ((strs != null) && (strs.Count() > 0))
                {
                    return strs[0];
                }
            }

            return "";
        }

        public string getHttpUrl(PFObject pObject)
        {
            string retVal = "";


            if ((pObject.getType() != PF_ObjectType.OBJ_HTTP_REQUEST) && (pObject.getType() != PF_ObjectType.OBJ_HTTP_RESPONSE))
                return "";

            string hostStr = "", pathStr = "", tooMoreStr = "";
            PF_ObjectType objType = pObject.getType();
            try
            {
                PFHeader pfHeader = pfapinet.PFAPI.pf_readHeader(pObject.getStream(1));
                if (objType == PF_ObjectType.OBJ_HTTP_REQUEST)
                {
                    hostStr = pfHeader["Host"];
                    tooMoreStr = loadString(pObject.getStream(0), true);
                }
                else //HTTP RESP
                {
                    // For responses the host and request line are read from these extra response
                    // header fields.
                    hostStr = pfHeader["X-EXHDR-REQUEST-HOST"];
                    tooMoreStr = pfHeader["X-EXHDR-REQUEST"];
                }



                // The path is the text between the first and second spaces of the request line.
                // Example: Host "example.com" and "GET /a/b?x=1 HTTP/1.1" give
                // "example.com/a/b?x=1". If either space is missing, the result is "".
                int pSt = tooMoreStr.IndexOf(' ');

                if (pSt != -1)
                {
                    ++pSt;

                    int pEnd = tooMoreStr.IndexOf(' ', pSt);

                    if (pEnd != -1)
                    {
                        pathStr = tooMoreStr.Substring(pSt, pEnd - pSt);
                        retVal = hostStr + pathStr;
                    }
                }
            }

            catch (Exception ee)
            {
                retVal = "";
            }

            return retVal;
        }

        public static bool NoFilterResponse { get; set; }

        public static string BlockedPageContent = "";

        public static void postBlockHttpResponse(ulong id)
        {
            // Three streams: 0 holds the status line, 1 the headers, 2 the body.
            PFObject obj = PFObject.create(PF_ObjectType.OBJ_HTTP_RESPONSE, 3);

            saveString(obj.getStream(0), "HTTP/1.1 403 Forbidden\r\n", true);

            PFHeader hd = new PFHeader();
            // ISO-8859-9 is a single-byte encoding, so the byte count equals the character count.
            // The built-in page is used only when BlockedPageContent is null or empty.
            var buffer = System.Text.Encoding.GetEncoding("ISO-8859-9").GetBytes((string.IsNullOrEmpty(BlockedPageContent) ?
                "<!DOCTYPE html><html xmlns='http://www.w3.org/1999/xhtml'><head>            <link href='http://www.vendor.example/Content/site1.css' rel='stylesheet'/>" +
                "    <title>zennora Yazılım - CallaTec Filter 2014</title></head><body style='background-image:url(http://vendor.example/images/blockedpagebg.png);'>" +
                "    <div style='margin:auto Auto; width:960px;margin-top:100px;'>" +
                "        <div style='width:860px;padding:20px;'>" +
                "            <div style='float:left;padding-right:25px;'><img src='http://vendor.example/images/logo.png' /><span style='display:block;font-family:Arial;'>zennora Yazılım</span></div><div style='border-left:solid #fff 2px;padding-left:25px;float:left;'><img src='http://vendor.example/images/filterlogo.png' style='float:left;'/><span style='line-height:59px;display:block;font-family:Arial;float:left;padding-left:10px;font-size:160%;'>CallaTec Filter 2014</span>" +
                "                <div style='clear:both'>" +
                "                </div>" +
                "                <div style='margin:25px;width:500px;color:#fff'>" +
                "                    <h2 style='margin-bottom:20px;'>CallaTec Filter Bu İçeriği Engellemiştir.</h2>" +
                "                    <span style='color:#4f4f4f;font-size:10pt;'>" +
                "                         5651 sayılı 'İnternet Ortamında Yapılan Yayınların Düzenlenmesi ve Bu Yayınlar Yoluyla İşlenen Suçlarla Mücadele edilmesi' Hakkında Kanun gereği girmiş olduğunuz site içeriği engellenmiştir. Eğer içeriğinden emin olduğunuz bir site ise lütfen yetkiliye başvurun." +
                "                    </span><br />" +
                "                    <br />" +
                "                    <span style='font-size:10pt;font-weight:bold;'>" +
                "                    <a style='text-decoration:none;color:#00729d;' href='http://www.vendor.example'>zennora Yazılım</a> -" +
                "                     <a  style='text-decoration:none;color:#00729d;' href='http://www.vendor.example/products/callatecfilter'>CallaTec Filter</a>" +
                "                        </span>" +
                "                </div>" +
                "                                                                                                                                                               </div>" +
                "        </div>" +
                "    </div></body></html>" : BlockedPageContent));

            hd.Add("Content-Type", "text/html; charset=ISO-8859-9");
            hd.Add("Content-Length", buffer.Length.ToString()); // Should be as long as the string above is.
            hd.Add("Connection", "close");


            PFAPI.pf_writeHeader(obj.getStream(1), hd);

            saveString(obj.getStream(2), buffer, true);

            // pf_postObject sends the block page on the connection; the local object is freed
            // afterwards.
            PFAPI.pf_postObject(id, ref obj);

            obj.free();
        }

        bool filterHTTPResponse(ulong id, PFObject pObject)
        {
            bool retVal = false;

            
            string url = getHttpUrl(pObject).ToLowerInvariant();

            ConnectionInfo conn = (ConnectionInfo)mConnections[id];

            var address = NFUtil.addressToString(NFUtil.convertAddress(conn.TCPINFO.remoteAddress)); ;

            FilterQueuItem queue = null;
            filterQue.TryGetValue(id,out queue); 
            if (queue == null)
            {
                queue = new FilterQueuItem();
                queue.ID = id;
                filterQue[id] = queue;
                // The queue can remove itself from filterQue by ID; ClearPacks runs only on the
                // instance actually removed.
                queue.RemoveMe = filteritem =>
                {
                     
                    FilterQueuItem tq = null;
                    filterQue.TryRemove(filteritem.ID, out tq);
                    if (tq != null)
                    {
                        tq.ClearPacks();
                    }  
                      
                    
                };
            }

            queue.ContentRead = ContentRead;
            
            var item = new DataPacket();


            item.Header = pfapinet.PFAPI.pf_readHeader(pObject.getStream(1));
            string ct = item.Header["Content-Type"];

            var check = ct !=null ? CompiledRegexs.TextHtmlRegExp.IsMatch(ct) : false;


            
                item.Clone = pObject;
                item.ConnectionInfo = conn;
                item.Content = "";
                item.URL = url + "-/-|-/-" + address;
                item.HttpType = HttpType.Response;
                item.CheckBlackList = CheckBlackList;

                // For text/html a request packet built from this response is queued ahead of it.
                // FirstRequest is copied and then cleared, so LogCallBack runs at most once per
                // queue.
                if (check)
                {
                    var fake = new DataPacket();
                    if (queue.FirstRequest)
                    {
                        fake.FirstRequest = queue.FirstRequest;
                        queue.FirstRequest = false;
                        var pname = NFAPI.nf_getProcessName(conn.TCPINFO.processId);
                        IPEndPoint dip = NFUtil.ipendPoint(conn.TCPINFO.remoteAddress);
                        IPEndPoint sip = NFUtil.ipendPoint(conn.TCPINFO.localAddress);
                        LogCallBack?.Invoke(sip, dip, conn.TCPINFO.processId, pname, conn.TCPINFO.direction, url);
                    }
                    fake.Header = item.Header;
                    fake.FakeRequest = true;
                    fake.ConnectionInfo = conn;
                    fake.Clone = pObject;
                    fake.Content = "";
                    fake.URL = url + "-/-|-/-" + address;
                    fake.HttpType = HttpType.Request;
                    fake.CheckBlackList = CheckBlackList;
                    item.Request = fake;

                    queue.AddPackage(fake);
                }  
                          
            queue.AddPackage(item);

            return retVal;
        }
        void SetType(ulong id, PFObject pObject)
        {
            bool firstReq = false;
            FilterQueuItem queue;
            if (!filterQue.TryGetValue(id, out queue))
            {
                queue = new FilterQueuItem();
                firstReq = true;
                lock(syncObj)
                    filterQue[id] = queue;
            }
                
            queue.ContentRead = ContentRead;
            queue.ID = id;
            // Overwritten on every call, so a queue that already existed has FirstRequest set to
            // false here.
            queue.FirstRequest = firstReq;
            queue.RemoveMe = filteritem =>
            {
                    FilterQueuItem tq = null;
                    filterQue.TryRemove(filteritem.ID, out tq);
                    if (tq != null)
                    {
                        tq.ClearPacks();
                    }
            };   
        }

        bool filterHTTPRequest(ulong id, PFObject pObject)
        {
            bool retVal = false;


            var url = getHttpUrl(pObject).ToLowerInvariant();


            if (ContentRead)
            {
                var hd = pfapinet.PFAPI.pf_readHeader(pObject.getStream(1));
                var accEnc = hd["Accept-Encoding"];
                if (accEnc != null)
                {
                    // Same rewrite as in dataPartAvailable, but only the "Accept-Encoding"
                    // spelling is read here.
                    if (accEnc.ToLowerInvariant().Contains("br") || accEnc.ToLowerInvariant().Contains("sdch"))
                    {
                        var encs = accEnc.Split(',');
                        string joined = string.Join(", ", encs.Where(u => u.Trim().ToLowerInvariant() != "br" && u.Trim().ToLowerInvariant() != "sdch").Select(u => u.Trim()).ToList());
                        hd.Remove("Accept-Encoding");
                        hd["Accept-Encoding"] = joined;
                        pfapinet.PFAPI.pf_writeHeader(pObject.getStream(1), hd);
                    }
                }
            }


            // mConnections only holds connections registered in tcpConnected; a missing id gives
            // null and the dereference throws, which dataAvailable catches by posting the object
            // unchanged.
            ConnectionInfo conn = (ConnectionInfo)mConnections[id];


            var address = NFUtil.addressToString(NFUtil.convertAddress(conn.TCPINFO.remoteAddress));
            
            FilterQueuItem queue = null;
            filterQue.TryGetValue(id,out queue); 
            // A request is queued for the blacklist check only when the connection has no queue
            // yet; otherwise it is posted unchanged.
            if (queue == null)
            {
                queue = new FilterQueuItem() { FirstRequest = true, ContentRead=ContentRead, ID = id };
                filterQue[id] = queue;
                queue.RemoveMe = filteritem =>
                     {
                         
                         FilterQueuItem tq = null;
                         filterQue.TryRemove(filteritem.ID, out tq);
                         if (tq != null)
                         {
                             tq.ClearPacks();
                         }

                         
                     };


                var dp = new DataPacket();
                dp.ConnectionInfo = conn;
                dp.HttpType = HttpType.Request;
                dp.Clone = pObject;
                dp.Content = null;
                dp.URL = url + "-/-|-/-" + address;
                dp.CheckBlackList = CheckBlackList;


                queue.AddPackage(dp);
            }
            else
            {
                PFAPI.pf_postObject(id, ref pObject);
            }
               




            return retVal;
        }

        private bool isIPV6(string ipv6)
        {
            bool retVal = false;
            try
            {
                // A null input throws ArgumentNullException, a kind of ArgumentException, and so
                // gives false.
                retVal = CompiledRegexs.IPV6RegExp.IsMatch(ipv6);
            }
            catch (ArgumentException)
            {
                retVal = false;
            }
            return retVal;
        }

        bool filterOutgoingMail(ulong id, PFObject pObject)
        {
            bool retVal = false;
            string blockAddr;

            lock (m_params)
            {
                blockAddr = (string)m_params[ContentFilterParam.CFP_BLOCK_ADDRESS];
            }
            if (blockAddr == null || blockAddr.Length == 0)
                return false;

            PFHeader pHdr = PFAPI.pf_readHeader(pObject.getStream(0));
            string addr = pHdr["To"];

            // Only the To header is lower-cased, so the configured address matches only when it is
            // given in lower case.
            if (addr != null && addr.ToLower().Contains(blockAddr))
            {
                // A 554 reply is posted back in place of the message.
                PFObject pRespObj = PFObject.create(PF_ObjectType.OBJ_SMTP_CMD, 1);
                saveString(pRespObj.getStream(0), "554 Message blocked!\r\n", true);
                PFAPI.pf_postObject(id, ref pRespObj);
                retVal = true;
            }
            return retVal;
        }

        void filterIncomingMail(ulong id, PFObject pObject)
        {
            string prefix;
            lock (m_params)
            {
                prefix = (string)m_params[ContentFilterParam.CFP_MAIL_PREFIX];
            }
            if (prefix == null || prefix.Length == 0)
                return;

            // read message headers
            PFStream pData = pObject.getStream(0);
            PFHeader hdr = PFAPI.pf_readHeader(pData);

            // modify Subject:
            string sbj = hdr["Subject"];
            if (sbj != null)
            {
                string body = loadString(pData, true);
                // The body is everything after the first blank line. It is written back after the
                // rewritten header, so "Hello" with prefix "[X]" becomes "[X] Hello".
                int hdrend = body.IndexOf("\r\n\r\n");
                if (hdrend != -1)
                {
                    hdr.Remove("Subject");
                    hdr["Subject"] = prefix + " " + sbj;
                    pData.reset();
                    PFAPI.pf_writeHeader(pData, hdr);
                    saveString(pData, body.Substring(hdrend + 4), false);
                }
            }
        }

        public override void dataAvailable(ulong id, ref PFObject pObject)
        {
              
            if (!pObject.isReadOnly())
            {
                // Detaching empties pObject, so the detached object is the one that holds the data.
                PFObject detached = null;
                try
                {
 
                        var type = pObject.getType();
                        switch (type)
                        {
                           
                            case PF_ObjectType.OBJ_HTTP_RESPONSE:
                                {
                                    // Request and response objects are detached and handed to the
                                    // queue, which owns posting them; dataAvailable does not post
                                    // them itself.
                                    var clone = detached = pObject.detach();
                                    filterHTTPResponse(id, clone);
                                    break;
                                }
                            case PF_ObjectType.OBJ_HTTP_REQUEST:
                                {
                                    var clone = detached = pObject.detach();
                                    filterHTTPRequest(id, clone);
                                    break;
                                }

                            case PF_ObjectType.OBJ_PEER_DATA:
                                {
                                        FilterQueuItem queue = null;
                                        filterQue.TryGetValue(id,out queue);
                                        // While the connection has a queue, peer data is kept as
                                        // DisconnectObj instead of being posted.
                                        if (queue!=null)
                                        {
                                            var clone = pObject.detach();
                                            queue.DisconnectObj = clone;  
                                        }
                                        else
                                        {
                                          PFAPI.pf_postObject(id, ref pObject);
                                        }                                 
                                        break;
                                }
                            case PF_ObjectType.OBJ_PEER_CONNECTED_DATA:
                                {
                                    FilterQueuItem queue = null;
                                    filterQue.TryGetValue(id,out queue);
                                    if (queue != null)
                                    {
                                        var clone = pObject.detach();
                                        queue.DisconnectObj = clone;
                                    }
                                    else
                                    {
                                    PFAPI.pf_postObject(id, ref pObject);
                                    }
                                    break;
                                }
                            default:
                                {
                                    PFAPI.pf_postObject(id, ref pObject);
                                    break;
                                }
                        }
                }
                catch
                {
                    // Any exception posts the object so the connection does not stall: the
                    // detached one, once there is one.
                    if (detached != null)
                        PFAPI.pf_postObject(id, ref detached);
                    else
                        PFAPI.pf_postObject(id, ref pObject);
                }
            }
            else {
                // Read-only objects are passed through unchanged.
                PFAPI.pf_postObject(id, ref pObject);
            }
        }


        public override PF_DATA_PART_CHECK_RESULT dataPartAvailable(ulong id, ref PFObject pObject)
        {
            var objType = pObject.getType();
            var url = getHttpUrl(pObject);
            try
            {
                if (objType == PF_ObjectType.OBJ_HTTP_RESPONSE)
                {
                    pObject.getStream(2);
                    // A response body under 5 bytes: a redirect (with a location header) gets the
                    // KILL_FOR_IE result, anything else is filtered right away.
                    if (pObject.getStream(2).size() < 5)
                    {
                        var loc = pfapinet.PFAPI.pf_readHeader(pObject.getStream(1))["location"];
                        if (loc != null)
                            return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA_AND_KILL_FOR_IE;

                        return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_FILTER;
                    }


                    var ContentType = pfapinet.PFAPI.pf_readHeader(pObject.getStream(1))["Content-Type"];
                    // url is not lower-cased here, so the facebook.com match is case-sensitive.
                    // Responses whose Content-Type fails the chosen regex are not buffered in
                    // full.
                    var regExp = url != null && url.Contains("facebook.com") ? CompiledRegexs.FacebookRegExp : CompiledRegexs.ReponseContentRegExp;
                    if (!string.IsNullOrWhiteSpace(ContentType) && (regExp.IsMatch(ContentType)))
                    {


                        return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA;
                    }
                    else
                    {
                       return  PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA_AND_KILL_FOR_IE;
                    }
                }
                else if (objType == PF_ObjectType.OBJ_CERTIFICATE)
                {
                    try
                    {
                        var subject = loadString(pObject.getStream(1), true);

                        // The last character of the loaded subject is dropped before comparing, so
                        // excludedCerts entries hold the subject without it. An empty subject
                        // makes Substring(0, -1) throw; the catch below then falls through to
                        // NEED_MORE_DATA.
                        if (subject != null && excludedCerts.Where(u => u.Equals(subject.Substring(0, subject.Length - 1))).Count() > 0)
                        {
                            // A matching certificate gets the KILL_FOR_IE result; every other
                            // certificate is buffered as usual.
                            return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA_AND_KILL_FOR_IE;
                        }
                        return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else if (objType == PF_ObjectType.OBJ_HTTP_REQUEST)
                {
                    // Runs on every request part. It creates the connection's queue on the first
                    // part and sets FirstRequest true only when this call created it.
                    SetType(id, pObject);
                    if (ContentRead)
                    {
                        var hd = pfapinet.PFAPI.pf_readHeader(pObject.getStream(1));
                        // The lower-case name is tried too, and both spellings are removed before
                        // one Accept-Encoding is written back.
                        var accEnc = hd["Accept-Encoding"]??hd["accept-encoding"];
                        if (accEnc != null)
                        {
                            // Contains matches substrings, but only tokens equal to "br" or "sdch"
                            // after trimming are removed. For example "gzip, deflate, sdch, br" is
                            // rewritten to "gzip, deflate". Decompress only reads gzip, so these
                            // encodings are kept off responses that are read.
                            if (accEnc.ToLowerInvariant().Contains("br") || accEnc.ToLowerInvariant().Contains("sdch"))
                            {
                                var encs = accEnc.Split(',');
                                string joined = string.Join(", ", encs.Where(u => u.Trim().ToLowerInvariant() != "br" && u.Trim().ToLowerInvariant() != "sdch").Select(u=>u.Trim()).ToList());
                                hd.Remove("Accept-Encoding");
                                hd.Remove("accept-encoding");
                                hd["Accept-Encoding"] = joined;
                                pfapinet.PFAPI.pf_writeHeader(pObject.getStream(1), hd);
                                return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA; 
                            }
                        }
                    }
                    return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA;
                }
            }
            catch
            {
            }
            return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA;
        }

        #endregion

        #region properties and flow control related functions


        /// <summary>
        /// Read under the same lock by the mail filters.
        /// </summary>
        public void setParam(ContentFilterParam type, Object value)
        {
            lock (m_params)
            {
                m_params[type] = value;
            }
        }

        internal void ClearExcludedProcess()
        {

            // The list is mirrored into the handler when one exists; start() replays it into a new
            // handler.
            lock (syncObj)
            {
                excludedProcess.Clear();
                if (handler != null)
                {
                    handler.ClearExcludedProcess();
                }
            }
        }

        internal void AddExcludeProcess(ProcessModel process)
        {
            lock (syncObj)
            {
                excludedProcess.Add(process);
                if (handler != null)
                {
                    handler.AddExcludeProcess(process);
                }
            }
        }



        public bool start()
        {
            string folderPath = @"c:\CallaTecFilter";

            if (!PFAPI.pf_init(this, folderPath))
                return false;

            // Subject name of the root certificate the library uses for TLS interception.
            PFAPI.pf_setRootSSLCertSubject("CallaTecFilterCA");

            var handle = PFAPI.pf_getNFEventHandler();
            var myStruct = (NF_EventHandlerInternal)Marshal.PtrToStructure(handle, typeof(NF_EventHandlerInternal));


            // The handler is built and filled with excluded processes before nf_init, so the
            // driver starts with the list in place.
            handler = new NFEventHandler(myStruct, handler_DataReceived,handler_NetworkLimitStateChanged);
            handler.ApplyLimit(0, 0, 0,0);

            handler.LogCallBack = LogCallBack;
        
            foreach (var process in excludedProcess)
            {
                handler.AddExcludeProcess(process);
            }

            // If the driver cannot start, the protocol filter library set up by pf_init is
            // released again.
            if (NFAPI.nf_init("netfilter2", handler) != NF_STATUS.NF_STATUS_SUCCESS)
            {
                PFAPI.pf_free();
                return false;
            }
            NF_FLOWCTL_DATA flowControlData = new NF_FLOWCTL_DATA();
            flowControlData.inLimit = 0;
            flowControlData.outLimit = 0;

            // Limits of zero; a failure here is only logged and start() continues.
            if (NFAPI.nf_addFlowCtl(ref flowControlData, ref handler.FlowControlHandle) != NF_STATUS.NF_STATUS_SUCCESS)
            {
                Console.Out.WriteLine("Unable to add flow control context");
            }
            
            NF_RULE rule = new NF_RULE();
            rule.direction = (uint)nfapinet.NF_DIRECTION.NF_D_BOTH;
            rule.protocol = (int)ProtocolType.Udp;

            rule.filteringFlag = (uint)nfapinet.NF_FILTERING_FLAG.NF_READONLY | (uint)nfapinet.NF_FILTERING_FLAG.NF_INDICATE_CONNECT_REQUESTS;

            RuleManeger.Add(rule, 1);

            rule = new NF_RULE();
            rule.protocol = (int)ProtocolType.Tcp;

            rule.filteringFlag = (uint)nfapinet.NF_FILTERING_FLAG.NF_FILTER | (uint)nfapinet.NF_FILTERING_FLAG.NF_INDICATE_CONNECT_REQUESTS;

            RuleManeger.Add(rule, 0);

            rule = new NF_RULE();
            rule.protocol = (int)ProtocolType.Udp;
            // HostToNetworkOrder on a short gives the port in network byte order. For 80 (0x0050)
            // that is 0x5000, stored as 20480; for 443 (0x01BB) the short is negative and the
            // ushort cast makes it 0xBB01 = 47873. UDP to these ports is blocked so HTTP traffic
            // cannot go around the TCP-only HTTP filters, for example as QUIC on 443.
            rule.remotePort = (ushort)IPAddress.HostToNetworkOrder((short)80);

            rule.filteringFlag = (uint)nfapinet.NF_FILTERING_FLAG.NF_BLOCK;

            RuleManeger.Add(rule, 1);

            rule = new NF_RULE();
            rule.protocol = (int)ProtocolType.Udp;
            rule.remotePort = (ushort) IPAddress.HostToNetworkOrder((short)443);

            rule.filteringFlag = (uint) nfapinet.NF_FILTERING_FLAG.NF_BLOCK;

            RuleManeger.Add(rule, 1);
            string[] ips = new string[] { "192.168.0.0", "172.16.0.0", "10.0.0.0", "127.0.0.1" };
            string[] subnets = new string[] { "255.255.0.0", "255.240.0.0", "255.0.0.0", "255.0.0.0" };

            for (int i = 0; i < ips.Length; i++)
            {
                byte[] ip = NFUtil.IpAddressToByteArray(ips[i]);
                byte[] subnet = NFUtil.IpAddressToByteArray(subnets[i]);

                //Do not filter local LAN.
                rule = new NF_RULE();
                // A filtering flag of zero lets matching traffic pass with no filtering.
                rule.filteringFlag = 0;
                rule.ip_family = (ushort)AddressFamily.InterNetwork;
                rule.protocol = (int)ProtocolType.Tcp;
                rule.direction = (uint)nfapinet.NF_DIRECTION.NF_D_BOTH;
                rule.remoteIpAddress = ip;
                rule.remoteIpAddressMask = subnet;
                RuleManeger.Add(rule, 1);

                //Do not filter local LAN.
                rule = new NF_RULE();
                rule.filteringFlag = 0;
                rule.ip_family = (ushort)AddressFamily.InterNetwork;
                rule.protocol = (int)ProtocolType.Udp;
                rule.direction = (uint)nfapinet.NF_DIRECTION.NF_D_BOTH;
                rule.remoteIpAddress = ip;
                rule.remoteIpAddressMask = subnet;
                RuleManeger.Add(rule, 1);

                rule = new NF_RULE();
                rule.protocol = (int)ProtocolType.Udp;
                rule.ip_family = (ushort)AddressFamily.InterNetwork;
                // Port 53 becomes 0x3500 = 13568 in network order. DNS to the local ranges is
                // still filtered and reports connect requests, unlike other local UDP.
                rule.remotePort = (ushort)IPAddress.HostToNetworkOrder((short)53);
                rule.direction = (uint)nfapinet.NF_DIRECTION.NF_D_BOTH;
                rule.filteringFlag = (uint)nfapinet.NF_FILTERING_FLAG.NF_FILTER | (uint)nfapinet.NF_FILTERING_FLAG.NF_INDICATE_CONNECT_REQUESTS;
                rule.remoteIpAddress = ip;
                rule.remoteIpAddressMask = subnet;
                RuleManeger.Add(rule, 1);

            }

            string[] ipv6Ips = new string[] { "fd00::/8", "fe80::/10", "::1/128", "fec0::/10", "ff00::/8" };

            foreach (var ipv6 in ipv6Ips)
            {
                // Only the address part before '/' is parsed here; IPSubnetBytes builds the mask
                // from the prefix length, e.g. /10 for fe80::.
                byte[] ip = IPAddress.Parse(ipv6.Split('/')[0]).GetAddressBytes();

                byte[] subnet = NFUtil.IPSubnetBytes(ipv6);
                //Do not filter local LAN.
                rule = new NF_RULE();
                rule.filteringFlag = 0;
                rule.ip_family = (ushort)AddressFamily.InterNetworkV6;
                rule.protocol = (int)ProtocolType.Tcp;
                rule.direction = (uint)nfapinet.NF_DIRECTION.NF_D_BOTH;
                rule.remoteIpAddress = ip;
                rule.remoteIpAddressMask = subnet;
                RuleManeger.Add(rule, 1);

                //Do not filter local LAN.
                rule = new NF_RULE();
                rule.filteringFlag = 0;
                rule.ip_family = (ushort)AddressFamily.InterNetworkV6;
                rule.protocol = (int)ProtocolType.Udp;
                rule.direction = (uint)nfapinet.NF_DIRECTION.NF_D_BOTH;
                rule.remoteIpAddress = ip;
                rule.remoteIpAddressMask = subnet;
                RuleManeger.Add(rule, 1);


            }
            // Rules are collected first and applied together.
            RuleManeger.ApplyRules();

            return true;
        }

        private void handler_NetworkLimitStateChanged(bool state, bool upload)
        {

            if (NetworkLimitStateChanged != null)
                NetworkLimitStateChanged(state, upload);
        }

        public int DataLength { get; set; }
        public int DataLengthForSend { get; set; }

        private void handler_DataReceived(int datalen, bool send)
        {
            if (!send)
            {
                // Plain int arithmetic: past int.MaxValue (about 2.1 GB) the total wraps to
                // negative.
                this.DataLength += datalen;
            }
            else
            {
                this.DataLengthForSend += datalen;
            }

        }


        public void stop()
        {
            // The driver is released first, so no events come through the handler structure
            // destroyed next.
            nfapinet.NFAPI.nf_free();
            Marshal.DestroyStructure(PFAPI.pf_getNFEventHandler(), typeof(NF_EventHandlerInternal));
            PFAPI.pf_free();
        }


        /// <summary>
        /// Forwarded to the handler only once start() has created it; the values are stored either
        /// way.
        /// </summary>
        internal void ApplyLimit(int networkLimit, int networkLimitTimer, decimal networkUploadLimit, int networkUploadLimitTimer)
        {
            if (handler != null)
            {
                handler.ApplyLimit(networkLimit, networkLimitTimer, networkUploadLimit, networkUploadLimitTimer);
            }

            DownLimit = networkLimit;
            UpLimit = networkUploadLimit;
        }

        int DownLimit;
        decimal UpLimit;

        /// <summary>
        /// Valid only after start() has created handler; before that it throws.
        /// </summary>
        public bool NetworkBlocked { get { return handler.NetworkBlocked; } set { handler.NetworkBlocked = value; } }

        internal void ClearExcludedCerts()
        {
            lock (syncObj)
            {
                excludedCerts.Clear();
            }
        }

        internal void AddExcludeCert(string item)
        {
            lock (syncObj)
            {
                excludedCerts.Add(item);
            }
        }

        ~Filter()
        {
            Dispose();
        }

        public void Dispose()
        {
            stop();
            // Stopped once: the finalizer must not free the driver again.
            GC.SuppressFinalize(this);
        }

        #endregion
        public Action<bool, bool> NetworkLimitStateChanged;
        public CheckBlackListDelagate CheckBlackList;
        public static AddVisitedDelegate AddVisited;
        public bool ContentRead { get; set; }
        public Action<IPEndPoint, IPEndPoint, long, string, byte, string> LogCallBack { get; set; }
    }
}
