using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using CallaTec.SocketLibrary.Common;

namespace CallaTec.SocketLibrary.Server
{
    /// <summary>
    /// Accepts TCP clients, names each connection with a Guid, and frames messages as Client
    /// does. Events run on the I/O threads.
    /// </summary>
    public class SocketListener
    {
        private class Connection
        {
            public ClientSocket ClientSocket;
            public UserToken Token;
            public EndPoint RemoteEndPoint;
            public EndPoint LocalEndPoint;
            public bool Closing;
        }

        private readonly int maxConnections;
        private readonly int bufferSize;
        private BufferManager bufferManager;
        private Socket listenSocket;
        private readonly ConcurrentDictionary<Guid, Connection> connections = new ConcurrentDictionary<Guid, Connection>();

        public SocketListener(int maxConnections, int bufferSize)
        {
            this.maxConnections = maxConnections;
            this.bufferSize = bufferSize;
        }

        public event ConnectDisconnect Connected;
        public event ConnectDisconnect Disconnected;
        public event DataReceived DataReceived;
        public event ConnectionProblem ConnectionProblem;

        /// <summary>
        /// Call before Start: ProcessAccept takes each connection's slices from this pool. For
        /// example, 100 connections of 4096 bytes give a pool of 100 × 4096 × 2 = 819,200 bytes.
        /// </summary>
        public void Init()
        {
            // A receive and a send slice for each connection.
            bufferManager = new BufferManager(maxConnections * bufferSize * 2, bufferSize);
            bufferManager.InitBuffer();
        }

        /// <summary>
        /// Throws when the end point cannot be bound. Bound to an IPv6 address, the socket
        /// takes IPv4 clients too.
        /// </summary>
        public void Start(IPEndPoint LocalEndPoint)
        {
            var socket = new Socket(LocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                socket.DualMode = true;
            socket.Bind(LocalEndPoint);
            // Up to 100 connections may wait in the backlog before they are accepted.
            socket.Listen(100);
            listenSocket = socket;

            var acceptEventArg = new SocketAsyncEventArgs();
            // One SocketAsyncEventArgs serves every accept, so accepts run one at a time.
            acceptEventArg.Completed += (sender, e) =>
            {
                if (ProcessAccept(socket, e))
                    StartAccept(socket, e);
            };
            StartAccept(socket, acceptEventArg);
        }

        /// <summary>
        /// Stops accepting; the connections stay until each is disconnected.
        /// </summary>
        public void Stop()
        {
            var socket = listenSocket;
            listenSocket = null;
            if (socket != null)
                socket.Close();
        }

        private void StartAccept(Socket socket, SocketAsyncEventArgs e)
        {
            bool willRaiseEvent;
            // AcceptAsync returning false means it finished synchronously and raises no Completed
            // event. The loop handles that case here rather than recursing.
            do
            {
                // A reused SocketAsyncEventArgs must have AcceptSocket cleared, or the accept
                // would use the previous connection's socket.
                e.AcceptSocket = null;
                try
                {
                    willRaiseEvent = socket.AcceptAsync(e);
                }
                catch (Exception)
                {
                    // Stop closed the socket.
                    return;
                }
            } while (!willRaiseEvent && ProcessAccept(socket, e));
        }

        /// <summary>
        /// False once the listening socket is closed.
        /// </summary>
        private bool ProcessAccept(Socket socket, SocketAsyncEventArgs e)
        {
            // Stop nulls listenSocket, so a client accepted after it is closed and accepting ends.
            if (socket != listenSocket)
            {
                if (e.AcceptSocket != null)
                    e.AcceptSocket.Close();
                return false;
            }
            if (e.SocketError != SocketError.Success)
            {
                if (ConnectionProblem != null)
                    ConnectionProblem(e.SocketError, null);
                // A failed accept only reports the error; listening goes on.
                return true;
            }

            var accepted = e.AcceptSocket;
            // Accepts run one at a time, so no other accept can add a connection between this
            // check and the add.
            if (connections.Count >= maxConnections)
            {
                if (ConnectionProblem != null)
                    ConnectionProblem(SocketError.TooManyOpenSockets, accepted.RemoteEndPoint);
                accepted.Close();
                return true;
            }

            accepted.KeepAlive();
            var connection = new Connection()
            {
                ClientSocket = new ClientSocket(bufferSize),
                RemoteEndPoint = accepted.RemoteEndPoint,
                LocalEndPoint = accepted.LocalEndPoint
            };
            connection.ClientSocket.Socket = accepted;
            connection.Token = connection.ClientSocket.ReceiveSAEA.UserToken as UserToken;
            bufferManager.SetBuffer(connection.ClientSocket.ReceiveSAEA);
            bufferManager.SetBuffer(connection.ClientSocket.SendSAEA);
            connection.Token.ReceiveDataOperator.DataOperatorDataComplete += (data, messageType, guid) =>
            {
                if (DataReceived != null)
                    DataReceived(guid, messageType, data, connection.RemoteEndPoint);
            };
            EventHandler<SocketAsyncEventArgs> completed = (sender, args) =>
            {
                // Both args share one handler, and LastOperation tells a receive completion from a
                // send completion.
                if (args.LastOperation == SocketAsyncOperation.Receive)
                    ProcessReceive(connection, args);
                else
                    ProcessSend(connection, args);
            };
            connection.ClientSocket.ReceiveSAEA.Completed += completed;
            connection.ClientSocket.SendSAEA.Completed += completed;
            // The connection is added before Connected is raised and receiving starts, so a
            // handler may already call SendData for this Guid.
            connections[connection.Token.Guid] = connection;

            if (Connected != null)
                Connected(connection.Token.Guid, connection.RemoteEndPoint, connection.LocalEndPoint);
            StartReceive(connection);
            return true;
        }

        private void StartReceive(Connection connection)
        {
            try
            {
                if (!connection.Token.Socket.ReceiveAsync(connection.ClientSocket.ReceiveSAEA))
                    ProcessReceive(connection, connection.ClientSocket.ReceiveSAEA);
            }
            catch (Exception)
            {
                // A throw here, for instance from a socket already closed, ends the connection.
                CloseClientSocket(connection);
            }
        }

        private void ProcessReceive(Connection connection, SocketAsyncEventArgs e)
        {
            // Zero bytes means the client closed its side; that and any error end the connection.
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
            {
                connection.Token.ReceiveDataOperator.HandleData(e);
                StartReceive(connection);
            }
            else
            {
                CloseClientSocket(connection);
            }
        }

        public bool SendData(Guid SocketGuid, byte[] Data, int DataType)
        {
            Connection connection;
            if (!connections.TryGetValue(SocketGuid, out connection))
                return false;
            // The lock makes the queue check and the start of sending one step with respect to
            // ProcessSend. A false result from AddMessage starts the send chain here.
            lock (connection.Token)
                if (!connection.Token.SendDataOperator.AddMessage(Data, DataType))
                    ProcessSend(connection, connection.ClientSocket.SendSAEA);
            return true;
        }

        private void ProcessSend(Connection connection, SocketAsyncEventArgs e)
        {
            var token = connection.Token;
            // The lock keeps CloseClientSocket from handing the buffer slice to another
            // connection while a block is copied into it.
            lock (token)
            {
                // CloseClientSocket has nulled the socket and freed the slice, so nothing may be
                // copied into it.
                if (token.Socket == null)
                    return;
                if (e.SocketError != SocketError.Success)
                {
                    // The pending receive then fails and closes the connection.
                    Shutdown(token.Socket);
                    return;
                }
                byte[] data = token.SendDataOperator.GetNextBlock();
                if (data == null)
                {
                    // The last block is out: a disconnect that waited for it closes now.
                    if (connection.Closing)
                    {
                        Shutdown(token.Socket);
                        token.Socket.Close();
                    }
                    return;
                }
                Buffer.BlockCopy(data, 0, e.Buffer, e.Offset, data.Length);
                // Only the count changes: the offset stays at this connection's slice.
                e.SetBuffer(e.Offset, data.Length);
                try
                {
                    // Running ProcessSend again here takes the lock a second time; Monitor locks
                    // are re-entrant on the same thread.
                    if (!token.Socket.SendAsync(e))
                        ProcessSend(connection, e);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Closes the connection once what is queued for it is sent; with NoExecuteDisconnectEvent
        /// no Disconnected event follows.
        /// </summary>
        public void Disconnect(Guid SocketGuid, bool NoExecuteDisconnectEvent)
        {
            Connection connection;
            if (!connections.TryGetValue(SocketGuid, out connection))
                return;
            // CloseClientSocket reads this flag when the connection ends.
            connection.Token.NoExecuteDisconnectEvent = NoExecuteDisconnectEvent;
            lock (connection.Token)
            {
                connection.Closing = true;
                // While sends are queued, ProcessSend closes after the last one.
                if (connection.Token.Socket != null && !connection.Token.SendDataOperator.Sending)
                {
                    // The pending receive completes and CloseClientSocket ends the connection.
                    Shutdown(connection.Token.Socket);
                    connection.Token.Socket.Close();
                }
            }
        }

        private static void Shutdown(Socket socket)
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs only from the receive path, so no receive is using the buffer it frees.
        /// </summary>
        private void CloseClientSocket(Connection connection)
        {
            var token = connection.Token;
            lock (token)
            {
                // A second call finds the socket null and returns, so Disconnected is raised at
                // most once per connection.
                if (token.Socket == null)
                    return;
                Shutdown(token.Socket);
                token.Socket.Close();
                token.Socket = null;
                bufferManager.FreeBuffer(connection.ClientSocket.ReceiveSAEA);
                bufferManager.FreeBuffer(connection.ClientSocket.SendSAEA);
            }
            Connection removed;
            // From here on, SendData and Disconnect for this Guid find no connection.
            connections.TryRemove(token.Guid, out removed);
            if (!token.NoExecuteDisconnectEvent && Disconnected != null)
                Disconnected(token.Guid, connection.RemoteEndPoint, connection.LocalEndPoint);
        }
    }
}
