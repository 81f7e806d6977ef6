using System;
using System.Net;
using System.Net.Sockets;

namespace CallaTec.SocketLibrary.Common
{
    /// <summary>
    /// What one event carries from the I/O thread to the thread that raises it.
    /// </summary>
    public class StateArgument
    {
        public Guid Guid { get; set; }
        public int DataType { get; set; }
        public byte[] Data { get; set; }
        public EndPoint RemoteEndPoint { get; set; }
        public EndPoint LocalEndPoint { get; set; }
        public SocketError SocketError { get; set; }
    }
}
