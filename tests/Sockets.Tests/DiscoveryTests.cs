using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using CallaTec.SocketLibrary.Common;
using CallaTec.SocketLibrary.UDP;
using Xunit;

namespace Sockets.Tests
{
    public class DiscoveryTests
    {
        // ServerFinder broadcasts: only inside the namespace of tests/netns.sh (its veth ctf0),
        // never on the machine's own network.
        static void RequireTestNamespace()
        {
            // This fails rather than skips outside the namespace, so a run on the wrong network
            // cannot pass silently.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "ctf0"),
                "run inside `unshare -n bash tests/netns.sh`: ServerFinder broadcasts");
        }

        [Fact]
        public void ServerFinderFindsTheRunningUdpServerAndNothingWithoutIt()
        {
            RequireTestNamespace();
            var server = new UdpServer();
            var thread = new Thread(() => server.Start(43194));
            thread.Start();
            try
            {
                // Gives the server thread time to bind before the broadcast goes out.
                Thread.Sleep(300);
                Assert.StartsWith("10.231.0.", ServerFinder.find(43194));
            }
            finally
            {
                server.Stop();
            }
            Assert.True(thread.Join(5000));
            // Once the server has stopped and its thread ended, find answers with an empty string.
            Assert.Equal("", ServerFinder.find(43194));
        }
    }
}
