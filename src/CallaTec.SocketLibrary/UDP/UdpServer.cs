using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CallaTec.SocketLibrary.Common;

namespace CallaTec.SocketLibrary.UDP
{
    /// <summary>
    /// Answers ServerFinder's broadcast, so a client on the LAN learns this server's address
    /// from the source of the answer.
    /// </summary>
    public class UdpServer
    {
        private UdpClient udpClient;

        /// <summary>
        /// Blocks, answering each search, until Stop is called; throws when the port is taken.
        /// </summary>
        public void Start(int port)
        {
            var client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            udpClient = client;
            byte[] answer = Encoding.ASCII.GetBytes(ServerFinder.Answer);
            while (udpClient == client)
            {
                try
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = client.Receive(ref remote);
                    if (Encoding.ASCII.GetString(request) == ServerFinder.Request)
                        client.Send(answer, answer.Length, remote);
                }
                catch (Exception)
                {
                    // Stop closed the socket, or one answer could not be sent.
                }
            }
        }

        public void Stop()
        {
            var client = udpClient;
            udpClient = null;
            if (client != null)
                client.Close();
        }
    }
}
