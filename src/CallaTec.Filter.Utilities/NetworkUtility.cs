namespace CallaTec.Filter.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    /// <summary>
    /// This machine's network cards and an ARP scan of its LANs (iphlpapi, Windows only). MAC
    /// addresses are written as dash-separated hex pairs, as Windows shows them.
    /// </summary>
    public class NetworkUtility
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref uint macAddrLen);

        /// <summary>
        /// The MAC of the card that is up and has a default gateway, else of the first card that
        /// is up; "" when none is.
        /// </summary>
        public string GetMACAddressPrefered()
        {
            var nic = UpInterfaces().OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0).FirstOrDefault();
            return nic == null ? "" : MacToString(nic.GetPhysicalAddress().GetAddressBytes());
        }

        /// <summary>
        /// The IPv4 addresses of the cards that are up, loopback left out.
        /// </summary>
        public List<string> GetLocalIps()
        {
            return UpInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).ToList();
        }

        /// <summary>
        /// Sends an ARP request to .1-.254 of each base ("192.168.1.0") at once and pairs every
        /// address that answered with its MAC.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetAllIpAndMacOnLan(string[] baseIps)
        {
            var result = new List<KeyValuePair<string, string>>();
            var addresses = baseIps.SelectMany(b => Enumerable.Range(1, 254).Select(i => b.Substring(0, b.LastIndexOf('.') + 1) + i));
            // SendARP blocks for seconds on an address that does not answer, so each one gets
            // its own thread.
            var requests = addresses.Select(ip => Task.Factory.StartNew(() =>
            {
                byte[] mac = new byte[6];
                uint length = (uint)mac.Length;
                if (SendARP(BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0), 0, mac, ref length) == 0)
                {
                    lock (result)
                    {
                        result.Add(new KeyValuePair<string, string>(ip, MacToString(mac.Take((int)length).ToArray())));
                    }
                }
            }, TaskCreationOptions.LongRunning)).ToArray();
            Task.WaitAll(requests);
            return result;
        }

        private static IEnumerable<NetworkInterface> UpInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
        }

        private static string MacToString(byte[] mac)
        {
            return string.Join("-", mac.Select(b => b.ToString("X2")));
        }
    }
}
