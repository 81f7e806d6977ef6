using System;
using System.Net.Sockets;

namespace CallaTec.SocketLibrary.Common
{
    /// <summary>
    /// One connection's socket with its receive and send args, which share one UserToken.
    /// </summary>
    public class ClientSocket
    {
        private Socket socket;

        public ClientSocket(int bufferSize)
        {
            var token = new UserToken(bufferSize);
            ReceiveSAEA = new SocketAsyncEventArgs() { UserToken = token };
            SendSAEA = new SocketAsyncEventArgs() { UserToken = token };
        }

        public SocketAsyncEventArgs ReceiveSAEA { get; private set; }
        public SocketAsyncEventArgs SendSAEA { get; private set; }

        /// <summary>
        /// A new socket is a new connection: what the old one left half received or unsent is
        /// dropped.
        /// </summary>
        public Socket Socket
        {
            get { return socket; }
            set
            {
                socket = value;
                var token = ReceiveSAEA.UserToken as UserToken;
                token.Socket = value;
                token.ReceiveDataOperator.Reset();
                token.SendDataOperator.Reset();
            }
        }

        /// <summary>
        /// After a connection ends: builds fresh args on the same token and buffer slices, so a
        /// late completion of the old args reaches nobody.
        /// </summary>
        public void Reset(BufferManager bufferManager, EventHandler<SocketAsyncEventArgs> completed)
        {
            var token = ReceiveSAEA.UserToken as UserToken;
            ReceiveSAEA.Completed -= completed;
            SendSAEA.Completed -= completed;
            bufferManager.FreeBuffer(ReceiveSAEA);
            bufferManager.FreeBuffer(SendSAEA);

            ReceiveSAEA = new SocketAsyncEventArgs() { UserToken = token };
            SendSAEA = new SocketAsyncEventArgs() { UserToken = token };
            bufferManager.SetBuffer(ReceiveSAEA);
            bufferManager.SetBuffer(SendSAEA);
            ReceiveSAEA.Completed += completed;
            SendSAEA.Completed += completed;
        }
    }
}
