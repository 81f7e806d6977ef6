using System.Net.Sockets;

namespace CallaTec.SocketLibrary.Common
{
    public static class SocketExtensions
    {
        /// <summary>
        /// Turns on TCP keep-alive through the portable socket option, so a peer that vanished
        /// is noticed on Mono as well as on Windows.
        /// </summary>
        public static void KeepAlive(this Socket socket)
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }
    }
}
