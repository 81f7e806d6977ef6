using System;
using System.Net.Sockets;

namespace CallaTec.SocketLibrary.Common
{
    /// <summary>
    /// The state of one connection, shared by its receive and its send args: the socket, the
    /// operators that frame its messages, and the Guid that names the connection.
    /// </summary>
    public class UserToken
    {
        public UserToken(int bufferSize)
        {
            Guid = Guid.NewGuid();
            ReceiveDataOperator = new ReceiveDataOperator(this);
            SendDataOperator = new SendDataOperator(bufferSize);
        }

        public Guid Guid { get; private set; }
        public Socket Socket { get; set; }
        /// <summary>
        /// Set before a disconnect that must not raise the disconnect event.
        /// </summary>
        public bool NoExecuteDisconnectEvent { get; set; }
        public ReceiveDataOperator ReceiveDataOperator { get; private set; }
        public SendDataOperator SendDataOperator { get; private set; }
    }
}
