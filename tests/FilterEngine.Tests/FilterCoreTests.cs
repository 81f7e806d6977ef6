using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CallaTec.Filter.Commons;
using CallaTec.Filter.Core;
using FilterDriverSdk;
using nfapinet;
using pfapinet;
using Xunit;
using static FilterEngine.Tests.HttpObjects;

namespace FilterEngine.Tests
{
    /// <summary>
    /// The filter set up as the client does (CheckBlackList, ContentRead, Start), with traffic
    /// delivered through the handlers it registered, as the driver would.
    /// </summary>
    public class FilterCoreTests
    {
        const uint BrowserPid = 4100;
        const string BlockPage = "<html>engellendi</html>";

        // Every engine started stays referenced: a collected one would stop the shared driver.
        static List<FilterCore> started = new List<FilterCore>();
        static string[] listedHosts = { "blocked.example" };
        static string[] listedWords = { "kumar" };
        static ConcurrentQueue<string> checkedUrls = new ConcurrentQueue<string>();

        // The host's answer, as the server gives it: URLs by listed host, page text by listed word.
        static bool CheckBlackList(BLACKLISTTYPE type, string url, ref string content, bool addAdScript, bool addUrlLog, Action<bool, bool> callBack)
        {
            checkedUrls.Enqueue(url);
            var text = content;
            // This page's answer comes late, after checks started later than its own.
            if (type == BLACKLISTTYPE.Word && text.Contains("late"))
                Thread.Sleep(300);
            var block = type == BLACKLISTTYPE.Url ? listedHosts.Any(u => url.StartsWith(u)) : listedWords.Any(u => text.Contains(u));
            callBack(block, false);
            return block;
        }

        static FilterCore Start(bool contentRead, Action<FilterCore> before = null)
        {
            var core = new FilterCore();
            core.CheckBlackList += CheckBlackList;
            core.ApplyContentRead(contentRead, false);
            core.BlockedPageContent = BlockPage;
            before?.Invoke(core);
            core.Start();
            started.Add(core);
            // Program paths as the driver gives them, with '/' so that Mono's Path.GetFileName splits them too.
            Network.Processes[BrowserPid] = "C:/Program Files/Browser/browser.exe";
            return core;
        }

        static void Connect(ulong id)
        {
            Network.TcpConnect(id, BrowserPid, new IPEndPoint(IPAddress.Loopback, 50000 + (int)id), new IPEndPoint(IPAddress.Loopback, 80));
        }

        static PFObject Page(string body, string contentType = "text/html; charset=utf-8")
        {
            return Http(PF_ObjectType.OBJ_HTTP_RESPONSE, "HTTP/1.1 200 OK", body, "Content-Type", contentType);
        }

        static void Get(ulong id, string host, string path = "/index.html")
        {
            Network.Deliver(id, Http(PF_ObjectType.OBJ_HTTP_REQUEST, "GET " + path + " HTTP/1.1", "", "Host", host));
        }

        /// <summary>
        /// What left on the connection, once count objects did (or 5 s passed) and a moment more.
        /// </summary>
        static PostedObject[] Posted(ulong id, int count)
        {
            var until = DateTime.Now.AddSeconds(5);
            while (Network.Posted.Count(u => u.Id == id) < count && DateTime.Now < until)
                Thread.Sleep(20);
            Thread.Sleep(200);
            return Network.Posted.Where(u => u.Id == id).ToArray();
        }

        static string Text(PostedObject obj, int stream)
        {
            return Encoding.UTF8.GetString(obj.Streams[stream]);
        }

        static void AssertBlockPage(PostedObject obj)
        {
            Assert.StartsWith("HTTP/1.1 403", Text(obj, 0));
            Assert.Equal(BlockPage, Text(obj, 2));
        }

        static void AssertPage(PostedObject obj, string body)
        {
            Assert.Equal("HTTP/1.1 200 OK\r\n", Text(obj, 0));
            Assert.Contains("Content-Type: text/html", Text(obj, 1));
            Assert.Equal(body, Text(obj, 2));
        }

        [Fact]
        public void ListedHostGetsBlockPageOtherPassesUnchanged()
        {
            Start(false);
            Connect(11);
            Get(11, "blocked.example");
            Network.Deliver(11, Page("<html>hello</html>"));
            Connect(12);
            Get(12, "open.example");
            Network.Deliver(12, Page("<html>hello</html>"));

            var blocked = Posted(11, 2);
            Assert.Equal(2, blocked.Length);
            Assert.Equal(PF_ObjectType.OBJ_HTTP_REQUEST, blocked[0].Type);
            AssertBlockPage(blocked[1]);
            var open = Posted(12, 2);
            Assert.Equal(2, open.Length);
            Assert.StartsWith("GET /index.html", Text(open[0], 0));
            AssertPage(open[1], "<html>hello</html>");
        }

        [Fact]
        public void WithContentReadPageWithListedWordIsBlockedCleanPagePasses()
        {
            Start(true);
            Connect(21);
            Get(21, "news.example");
            Network.Deliver(21, Page("<html>canlı kumar oyna</html>"));
            Connect(22);
            Get(22, "news.example");
            Network.Deliver(22, Page("<html>hava durumu</html>"));

            AssertBlockPage(Posted(21, 2).Last());
            var clean = Posted(22, 2);
            Assert.Equal(2, clean.Length);
            AssertPage(clean[1], "<html>hava durumu</html>");
        }

        [Fact]
        public void ChecksHappenOnPagesOnly()
        {
            // The request goes out unchecked (its connection's queue exists from its first part);
            // a listed host's image passes, only its page is checked.
            Start(false);
            Connect(31);
            Get(31, "blocked.example", "/photo.png");
            Network.Deliver(31, Page("PNG", "image/png"));

            var posted = Posted(31, 2);
            Assert.Equal(2, posted.Length);
            Assert.Equal("PNG", Text(posted[1], 2));
            Assert.DoesNotContain(checkedUrls, u => u.StartsWith("blocked.example/photo.png"));
            Network.Deliver(31, Page("<html>x</html>"));
            AssertBlockPage(Posted(31, 3)[2]);
        }

        [Fact]
        public void ObjectsLeaveInTheOrderTheyCame()
        {
            // A page waits for its words' late answer while its request's answer is in and sent:
            // an image that comes after it leaves after it.
            Start(true);
            Connect(61);
            Get(61, "open.example");
            Assert.Single(Posted(61, 1));
            Network.Deliver(61, Page("<html>late</html>"));
            Thread.Sleep(100);
            Network.Deliver(61, Page("PNG", "image/png"));
            var posted = Posted(61, 3);
            Assert.Equal(3, posted.Length);
            AssertPage(posted[1], "<html>late</html>");
            Assert.Equal("PNG", Text(posted[2], 2));

            // A request the filter cannot place (no connection of its own) still goes out whole.
            Get(62, "open.example");
            Assert.StartsWith("GET /index.html", Text(Posted(62, 1).Single(), 0));
        }

        [Fact]
        public void ProcessSetToBlockedCannotConnect()
        {
            var core = Start(false);
            core.ApplyExcludedProgress(new List<ProcessModel> { new ProcessModel() { ProcessName = "Game.exe", Behavior = ProcessBehaviors.Blocked } }, ProcessBehaviors.Monitor);
            Network.Processes[4200] = "C:/Games/game.exe";

            var flag = Network.TcpConnect(41, 4200, new IPEndPoint(IPAddress.Loopback, 50041), new IPEndPoint(IPAddress.Loopback, 80));

            Assert.Equal((uint)NF_FILTERING_FLAG.NF_BLOCK, flag);
            var first = NFAPI.Rules[0];
            Assert.Equal(4200u, first.processId);
            Assert.Equal((uint)NF_FILTERING_FLAG.NF_BLOCK, first.filteringFlag);
            Assert.NotEqual((uint)NF_FILTERING_FLAG.NF_BLOCK, Network.TcpConnect(42, BrowserPid, new IPEndPoint(IPAddress.Loopback, 50042), new IPEndPoint(IPAddress.Loopback, 80)));
        }

        [Fact]
        public void SettingsAppliedBeforeStartHoldAndEveryDnsQueryIsRedirected()
        {
            var limited = new ManualResetEventSlim();
            Start(false, core =>
            {
                core.NetworkLimitStateChanged = (state, upload) => { if (state) limited.Set(); };
                core.ApplyLimiter(1, 0, 0, 0);
                core.SetDNS("127.0.0.53");
            });
            Network.UdpCreated(51, new IPEndPoint(IPAddress.Loopback, 50051));

            Network.UdpSend(51, new IPEndPoint(IPAddress.Loopback, 53), new byte[] { 1 });
            Network.UdpSend(51, new IPEndPoint(IPAddress.Loopback, 53), new byte[] { 2 });

            var sent = Network.Sent.Where(u => u.Id == 51).ToArray();
            Assert.Equal(2, sent.Length);
            Assert.All(sent, u => Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.53"), 53), u.Remote));
            Assert.True(limited.Wait(5000));
        }
    }
}
