using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CallaTec.Filter.Client.Core;
using CallaTec.Filter.Client.MVVMLibrary.Models;
using CallaTec.Filter.Commons;
using CallaTec.Filter.Core;
using CallaTec.Filter.SocketMessages;
using CallaTec.Filter.Utilities;
using CallaTec.SocketLibrary.Server;
using FilterDriverSdk;
using pfapinet;
using Xunit;
using static FilterEngine.Tests.HttpObjects;

namespace Client.Tests
{
    /// <summary>
    /// A SocketListener on loopback plays the server's part, with the socket messages as
    /// ServerModel sends them, against the one FilterClientModel of the process.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// A fixed port, so these tests fail if something else already listens on it.
        /// </summary>
        public const int Port = 43321;
        public readonly SocketListener Listener = new SocketListener(4, 8192);
        public readonly BlockingCollection<Tuple<Guid, MessageType, byte[]>> Received = new BlockingCollection<Tuple<Guid, MessageType, byte[]>>();
        public readonly BlockingCollection<string> Callbacks = new BlockingCollection<string>();
        /// <summary>
        /// A process-wide singleton, so state set by one test carries over to the next.
        /// </summary>
        public readonly FilterClientModel Model = FilterClientModel.Instance;
        // Built, set up and started as FilterClient's App does; the callbacks set below replace some of its own.
        public readonly FilterClientCore Core = new FilterClientCore();
        public Guid Client;
        // The model saves its settings into this machine's data folder; they are put back on Dispose.
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CallaTecFilter");
        static readonly string SettingFile = Path.Combine(Folder, "ClientSetting.dat");
        readonly bool hadFolder = Directory.Exists(Folder);
        /// <summary>
        /// Read during field initialization, before the constructor starts the core and may rewrite
        /// the file.
        /// </summary>
        readonly byte[] settingBefore = File.Exists(SettingFile) ? File.ReadAllBytes(SettingFile) : null;

        public ServerFixture()
        {
            Listener.Init();
            Listener.DataReceived += (guid, type, data, remote) => Received.Add(Tuple.Create(guid, (MessageType)type, data));
            Listener.Start(new IPEndPoint(IPAddress.Loopback, Port));
            // As App reads the settings, and MainWindow links its status model, before Start.
            var setupRequering = Core.SetupRequering;
            new CallaTec.Filter.Client.MVVMLibrary.ViewModels.ClientSettingModel(Core.SetupModel);
            // Assigned after the settings are read, so these values replace whatever was loaded
            // from disk.
            Model.ClientSetting = new ClientSetting() { ServerName = "127.0.0.1", Port = Port, MasaNo = 3, ClientName = "Masa-3", FilterActive = true };
            Model.OnApplyLimiter = (limit, timer, upload, uploadTimer) => Callbacks.Add(string.Format("limits {0} {1} {2} {3}", limit, timer, upload, uploadTimer));
            Model.OnSetDNS = dns => Callbacks.Add("dns " + dns);
            Model.OnBlockedContentChange = page => Callbacks.Add("page " + page);
            Model.OnOverrideOrExceeded = () => Callbacks.Add("exceeded");
            Assert.True(Core.Start());
        }

        /// <summary>
        /// Messages of other types are dropped while waiting, and the wait restarts with each one.
        /// The sender's Guid is kept so Send answers the latest connection.
        /// </summary>
        public T Take<T>(MessageType type, int wait = 10000)
        {
            Tuple<Guid, MessageType, byte[]> message;
            while (Received.TryTake(out message, wait))
            {
                if (message.Item2 == type)
                {
                    Client = message.Item1;
                    return message.Item3.DeSerialize<T>();
                }
            }
            throw new TimeoutException(type.ToString());
        }

        public void Send(object data, MessageType type)
        {
            Listener.SendData(Client, Extensions.Serialize<object>(data), (int)type);
        }

        /// <summary>
        /// Items without the prefix are dropped; after ten seconds with no match it returns null.
        /// </summary>
        public string Callback(string prefix)
        {
            string item;
            while (Callbacks.TryTake(out item, 10000))
            {
                if (item.StartsWith(prefix))
                    return item;
            }
            return null;
        }

        public void Dispose()
        {
            Listener.Stop();
            if (settingBefore != null)
                File.WriteAllBytes(SettingFile, settingBefore);
            else if (File.Exists(SettingFile))
                File.Delete(SettingFile);
            // Not while another test project's files are in it.
            if (!hadFolder && Directory.Exists(Folder) && Directory.GetFileSystemEntries(Folder).Length == 0)
                Directory.Delete(Folder);
        }
    }

    public class FilterClientModelTests : IClassFixture<ServerFixture>
    {
        ServerFixture server;
        /// <summary>
        /// Static because xUnit builds a new instance for every test, while the client sends
        /// Identity only once per connection.
        /// </summary>
        static bool identified;

        public FilterClientModelTests(ServerFixture server)
        {
            this.server = server;
            if (!identified)
            {
                var identity = server.Take<ClientIdentity>(MessageType.Identity);
                Assert.Equal(3, identity.MasaNo);
                Assert.Equal("Masa-3", identity.ClientName);
                identified = true;
            }
        }

        static BlockingCollection<Tuple<bool, bool>> Query(BLACKLISTTYPE type, string url, string content = "")
        {
            var answers = new BlockingCollection<Tuple<bool, bool>>();
            // The answer comes back through the callback, possibly on another thread, so a
            // blocking collection carries it to the test.
            FilterClientModel.Instance.QueryBlackList(type, url, ref content, false, true, (blocked, allowAll) => answers.Add(Tuple.Create(blocked, allowAll)));
            return answers;
        }

        static bool Answer(BlockingCollection<Tuple<bool, bool>> answers, int wait = 2000)
        {
            Tuple<bool, bool> answer;
            Assert.True(answers.TryTake(out answer, wait), "no answer");
            return answer.Item1;
        }

        [Fact]
        public void IdentifiesItselfAndAnswersPing()
        {
            Assert.True(server.Model.Connected);
            server.Send("ping", MessageType.Ping);
            Assert.Equal("Pong", server.Take<string>(MessageType.Pong));
        }

        [Fact]
        public void AppliesClientResponseThroughItsCallbacksAndSavesIt()
        {
            server.Send(new ClientResponse()
            {
                FilterActive = true, WordBlock = true, ContentFilterBlock = true, ClientPassword = "242424".ToMD5(),
                NetworkLimit = 5, NetworkLimitTimer = 10, NetworkUploadLimit = 2.5M, NetworkUploadLimitTimer = 20,
                DNS = "127.0.0.53", BlockedPageContent = "<b>engellendi</b>",
                BlockedWords = new List<BlockedWordMessage>() { new BlockedWordMessage() { Word = "Kumar", MatchWholeWord = true } },
                AllowedTLDs = new List<string>() { "edu.tr" }, BlockedTLDs = new List<string>() { "xyz" }
            }, MessageType.ClientResponse);
            Assert.Equal("limits 5 10 2.5 20", server.Callback("limits"));
            Assert.Equal("page <b>engellendi</b>", server.Callback("page"));
            Assert.Equal("dns 127.0.0.53", server.Callback("dns"));

            // Saved last; read back as FilterClientCore.SetupRequering reads it.
            ClientSetting saved = null;
            // Polls for up to 5 s (50 × 100 ms), since the save comes after the callbacks.
            for (int i = 0; i < 50 && (saved == null || saved.DNS != "127.0.0.53"); i++, System.Threading.Thread.Sleep(100))
                saved = new GZip().Decompress<ClientSetting>(FileOperations.ReadClientSetting());
            Assert.Equal("127.0.0.53", saved.DNS);
            Assert.Equal("242424".ToMD5(), saved.ClientPassword);
            Assert.Equal(Tuple.Create(3, ServerFixture.Port, 5, 2.5M), Tuple.Create(saved.MasaNo, saved.Port, saved.NetworkLimit, saved.NetworkUploadLimit));
            Assert.Equal(new[] { "xyz" }, saved.BlockedTlds);

            // The words and domain endings it sent now decide locally: a listed word blocks a page
            // and is reported, unless the page is under an allowed ending; clean text passes.
            Assert.True(Answer(Query(BLACKLISTTYPE.Word, "a.example/-/-|-/-1.2.3.4", "Bugün kumar oyna")));
            Assert.Equal("kumar", server.Take<ContentBlocked>(MessageType.BlockedContent).BlockedWords[0].Word);
            Assert.False(Answer(Query(BLACKLISTTYPE.Word, "okul.edu.tr/-/-|-/-1.2.3.4", "kumar")));
            // MatchWholeWord keeps "kumarhane" from matching.
            Assert.False(Answer(Query(BLACKLISTTYPE.Word, "a.example/", "kumarhane değil")));
        }

        [Fact]
        public void QueryBlackListGetsItsAnswerThroughTheGuidOrTimesOut()
        {
            // The endings are set directly so this test does not depend on the ClientResponse test
            // running first.
            server.Model.SetTlds(null, new List<string>() { "xyz" });
            var blocked = Query(BLACKLISTTYPE.Url, "blocked.example/a-/-|-/-1.2.3.4");
            var query = server.Take<BlackListQuery>(MessageType.QueryBlackList);
            Assert.Equal("blocked.example/a-/-|-/-1.2.3.4", query.Url);
            query.Response = UrlCheckResposeEnum.Blocked;
            server.Send(query, MessageType.QueryBlackList);
            Assert.True(Answer(blocked));
            // The answer is kept: asked again, it comes at once without the server.
            Assert.True(Answer(Query(BLACKLISTTYPE.Url, "blocked.example/a-/-|-/-1.2.3.4"), 0));

            // Unlisted, but under a blocked domain ending: blocked, and the server hears of it.
            var tld = Query(BLACKLISTTYPE.Url, "site.xyz/");
            query = server.Take<BlackListQuery>(MessageType.QueryBlackList);
            query.Response = UrlCheckResposeEnum.NotFound;
            query.Url = "site.xyz";
            server.Send(query, MessageType.QueryBlackList);
            Assert.True(Answer(tld));
            // The report holds the blocked ending and the host, joined by this separator.
            Assert.Equal("xyz|-~-~-|site.xyz", server.Take<string>(MessageType.TLDMessage));

            // No answer: the wrapper gives up after its ten seconds, not blocked.
            var unanswered = Query(BLACKLISTTYPE.Url, "slow.example/");
            server.Take<BlackListQuery>(MessageType.QueryBlackList);
            // Waits 15 s, longer than the wrapper's ten-second limit, so the timeout answer can
            // arrive.
            Assert.False(Answer(unanswered, 15000));
        }

        [Fact]
        public void KeptAnswersMakeRoomByDroppingTheOldest()
        {
            // With room for two, the third add drops the first.
            var kept = new SiteBuffer<string>(2);
            kept.AddTo("a");
            kept.AddTo("b");
            kept.AddTo("c");
            Assert.Equal(new[] { "b", "c" }, kept);
        }

        /// <summary>
        /// The console turns the word filter on (no ServerControlledItems); then a browser gets a
        /// page with a listed word through the client's engine, the console answering the site's
        /// query. Returns the status line the browser gets.
        /// </summary>
        string Visit(ulong id, string host, UrlCheckResposeEnum answer)
        {
            string stale;
            // Clears callbacks left by earlier tests, so the dns callback awaited below comes from
            // this response.
            while (server.Callbacks.TryTake(out stale)) { }
            server.Send(new ClientResponse() { FilterActive = true, WordBlock = true, ContentFilterBlock = true,
                BlockedWords = new List<BlockedWordMessage>() { new BlockedWordMessage() { Word = "kumar" } } }, MessageType.ClientResponse);
            // The earlier test shows dns arrives after limits and page, so it marks the response
            // as applied.
            Assert.NotNull(server.Callback("dns"));
            // Maps the pid to a browser path, so the engine treats the connection as a browser's.
            Network.Processes[4100] = "C:/Program Files/Browser/browser.exe";
            // A distinct local port per id keeps the simulated connections apart.
            Network.TcpConnect(id, 4100, new IPEndPoint(IPAddress.Loopback, 50000 + (int)id), new IPEndPoint(IPAddress.Loopback, 80));
            Network.Deliver(id, Http(PF_ObjectType.OBJ_HTTP_REQUEST, "GET / HTTP/1.1", "", "Host", host));
            Network.Deliver(id, Http(PF_ObjectType.OBJ_HTTP_RESPONSE, "HTTP/1.1 200 OK", "<html>canlı kumar oyna</html>", "Content-Type", "text/html; charset=utf-8"));
            var query = server.Take<BlackListQuery>(MessageType.QueryBlackList);
            query.Response = answer;
            server.Send(query, MessageType.QueryBlackList);
            PostedObject page = null;
            // Polls for up to 5 s (100 × 50 ms) for the engine to post the response.
            for (int i = 0; i < 100 && page == null; i++, Thread.Sleep(50))
                page = Network.Posted.FirstOrDefault(u => u.Id == id && u.Type == PF_ObjectType.OBJ_HTTP_RESPONSE);
            return Encoding.UTF8.GetString(page.Streams[0]);
        }

        [Fact]
        public void WithTheConsolesWordFilterOnAPageWithAListedWordIsBlocked()
        {
            Assert.StartsWith("HTTP/1.1 403", Visit(61, "news.example", UrlCheckResposeEnum.NotFound));
        }

        [Fact]
        public void AnAllowedSitesPageWithAListedWordPassesOnItsFirstVisit()
        {
            // An Allowed answer lets the page through even with a listed word, although no answer
            // is kept yet.
            Assert.Equal("HTTP/1.1 200 OK\r\n", Visit(62, "okul.example", UrlCheckResposeEnum.Allowed));
        }

        [Fact]
        public void ClientLimitExceededRaisesOnOverrideOrExceeded()
        {
            server.Send(30, MessageType.ClientLimitExceeded);
            Assert.Equal("exceeded", server.Callback("exceeded"));
        }

        [Fact]
        public void ConnectsAgainAfterTheListenerDropsIt()
        {
            var first = server.Client;
            // The client reconnects by itself and identifies again under a new Guid; the 15 s wait
            // allows for its reconnect delay.
            server.Listener.Disconnect(first, false);
            var identity = server.Take<ClientIdentity>(MessageType.Identity, 15000);
            Assert.NotEqual(first, server.Client);
            Assert.Equal(3, identity.MasaNo);
            Assert.True(server.Model.Connected);
        }
    }
}
