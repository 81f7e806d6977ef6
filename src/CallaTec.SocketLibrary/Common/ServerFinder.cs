using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace CallaTec.SocketLibrary.Common
{
    /// <summary>
    /// Finds the server on the LAN: broadcasts a search to the UdpServer's port on every
    /// network the machine is on and takes the address the first answer came from.
    /// </summary>
    public static class ServerFinder
    {
        internal const string Request = "FILTER_SERVER_SEARCH";
        internal const string Answer = "FILTER_SERVER_HERE";
        private const int Timeout = 2000;

        /// <summary>
        /// Searches on the default port, the default TCP port 23456 plus one.
        /// </summary>
        public static string find()
        {
            return find(23457);
        }

        /// <summary>
        /// The server's IP address, or "" when none answers within two seconds.
        /// </summary>
        public static string find(int port)
        {
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.EnableBroadcast = true;
                client.Client.ReceiveTimeout = Timeout;
                byte[] request = Encoding.ASCII.GetBytes(Request);
                foreach (var address in BroadcastAddresses())
                {
                    try
                    {
                        client.Send(request, request.Length, new IPEndPoint(address, port));
                    }
                    catch (SocketException)
                    {
                    }
                }
                DateTime end = DateTime.Now.AddMilliseconds(Timeout);
                while (DateTime.Now < end)
                {
                    try
                    {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] answer = client.Receive(ref remote);
                        if (Encoding.ASCII.GetString(answer) == Answer)
                            return remote.Address.ToString();
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// The directed broadcast address of each IPv4 network of the machine's interfaces.
        /// </summary>
        private static List<IPAddress> BroadcastAddresses()
        {
            var result = new List<IPAddress>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.OperationalStatus == OperationalStatus.Down)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
                        continue;
                    byte[] address = unicast.Address.GetAddressBytes();
                    byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                    for (int i = 0; i < address.Length; i++)
                        address[i] |= (byte)~mask[i];
                    var broadcast = new IPAddress(address);
                    if (!result.Contains(broadcast))
                        result.Add(broadcast);
                }
            }
            return result;
        }
    }
}
