/*
 * Runs one TCP client connection over SocketAsyncEventArgs: Init wires the receive and send args
 * to shared buffers and to the receive data operator, Start opens and connects a socket, and
 * IO_Completed routes every completion to the matching Process method. After a successful connect,
 * a receive loop feeds bytes to the receive operator, and each complete message it reports becomes
 * a DataReceived event. SendData queues messages that ProcessSend writes out block by block.
 * Errors and zero-byte reads lead into ProcessDisconnect, which tears the connection down, raises
 * Disconnecting and resets ClientSocket. Init must run before Start or SendData, and each event is
 * either posted to the captured SynchronizationContext or raised inline.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;
using System;
using CallaTec.SocketLibrary.Common;
namespace CallaTec.SocketLibrary.Client
{
	public class Client : IDisposable
	{
		/// <summary>
		/// Size in bytes handed to BufferManager and ClientSocket in Init.
		/// </summary>
		private int BufferSize;
		private BufferManager BufferManager;
		private ClientSocket ClientSocket;
		/// <summary>
		/// Created anew by each Start and reused by Disconnect for DisconnectAsync; it stays null
		/// until Start runs.
		/// </summary>
		private SocketAsyncEventArgs connectEventArg;
		private bool _connecting;
		private readonly SynchronizationContext syncContext;
		private bool opAborted;
		private bool _disconnectedBeforeConnectEvent;
		/// <summary>
		/// Guarded by disconnectLock, so only one ProcessDisconnect call runs the teardown at a
		/// time.
		/// </summary>
		private bool disconnectProcessInProgress;

		public Client(int BufferSize) : this(BufferSize, false)
		{

		}
		/// <summary>
		/// Serializes SendData, so only one caller at a time enqueues a message and possibly starts
		/// the send chain.
		/// </summary>
		object lockobj = new object();
		object disconnectLock = new object();
		AutoResetEvent clientDataSent = new AutoResetEvent(false);
		public Client(int BufferSize, bool async)
		{
			this.BufferSize = BufferSize;
			// With async, events are posted to the context of the constructing thread; otherwise
			// they run on the I/O completion thread.
			syncContext = async ? AsyncOperationManager.SynchronizationContext : null;
		}

		public event DataReceived DataReceived;
		public event ConnectDisconnect Connecting;
		public event ConnectDisconnect Disconnecting;
		public event ConnectionProblem ConnectionProblem;

		public void Init()
		{
			// Both the receive args and the send args take a buffer from this manager below, which
			// is why it is given twice BufferSize.
			BufferManager = new BufferManager(BufferSize * 2, BufferSize);
			BufferManager.InitBuffer();
			ClientSocket = new ClientSocket(BufferSize);
			(ClientSocket.ReceiveSAEA.UserToken as UserToken).ReceiveDataOperator.DataOperatorDataComplete += ReceiveDataOperator_DataOperatorDataComplete;
			BufferManager.SetBuffer(ClientSocket.ReceiveSAEA);
			BufferManager.SetBuffer(ClientSocket.SendSAEA);
			ClientSocket.ReceiveSAEA.Completed += IO_Completed;
			ClientSocket.SendSAEA.Completed += IO_Completed;
		}
		/// <summary>
		/// Raised by the receive operator once it has assembled a whole message. RemoteEndPoint and
		/// SocketError are read from the receive args at this moment, not when the handler runs.
		/// </summary>
		private void ReceiveDataOperator_DataOperatorDataComplete(byte[] Data, int MessageType, Guid Guid)
		{
			if (syncContext != null)
				syncContext.Post(OnDataReceived, new StateArgument()
				{
					Guid = Guid,
					DataType = MessageType,
					Data = Data,
					RemoteEndPoint = ClientSocket.ReceiveSAEA.RemoteEndPoint,
					LocalEndPoint = null,
					SocketError = ClientSocket.ReceiveSAEA.SocketError,
				});
			else
				OnDataReceived(new StateArgument()
				{
					Guid = Guid,
					DataType = MessageType,
					Data = Data,
					RemoteEndPoint = ClientSocket.ReceiveSAEA.RemoteEndPoint,
					LocalEndPoint = null,
					SocketError = ClientSocket.ReceiveSAEA.SocketError,
				});
		}
		/// <summary>
		/// Returns true once the connect has been started or has completed synchronously, and false
		/// only if setting it up threw. Whether the connection succeeds arrives later as Connecting
		/// or ConnectionProblem.
		/// </summary>
		public bool Start(IPEndPoint ConnectTo)
		{
			bool fuctionResult = false;
			_connecting = true;
			try
			{
				Socket s = new Socket(ConnectTo.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

				s.KeepAlive();

				ClientSocket.Socket = s;

				// Its Completed handler is IO_Completed, which handles the Connect case now and
				// the Disconnect case later.
				connectEventArg = new SocketAsyncEventArgs();
				connectEventArg.Completed += IO_Completed;
				connectEventArg.RemoteEndPoint = ConnectTo;
				connectEventArg.AcceptSocket = s;
				ClientSocket.ReceiveSAEA.AcceptSocket = s;
				// Clears any SocketError left on the reused receive and send args, so the new
				// connection starts from Success.
				ClientSocket.ReceiveSAEA.SocketError = SocketError.Success;
				ClientSocket.SendSAEA.AcceptSocket = s;
				ClientSocket.SendSAEA.SocketError = SocketError.Success;
				// A false return means the connect finished synchronously and Completed will not
				// fire, so it is processed here.
				if (!s.ConnectAsync(connectEventArg))
					ProcessConnect(connectEventArg);
				fuctionResult = true;
			}
			catch (Exception)
			{
				_connecting = false;
			}
			return fuctionResult;
		}
		private void ProcessConnect(SocketAsyncEventArgs connectEventArgs)
		{
			if (connectEventArgs.SocketError == SocketError.Success)
			{

				ClientSocket.ReceiveSAEA.AcceptSocket = connectEventArgs.AcceptSocket;
				ClientSocket.SendSAEA.AcceptSocket = connectEventArgs.AcceptSocket;

				try
				{
					// The first receive is posted before Connecting is raised. Both args were just
					// pointed at the same socket, so SendSAEA's AcceptSocket reaches it.
					bool willRaiseEvent = ClientSocket.SendSAEA.AcceptSocket.ReceiveAsync(ClientSocket.ReceiveSAEA);
					connectEventArgs.AcceptSocket = null;
					// On synchronous completion the data is handled inline, and ProcessReceive
					// keeps looping until a receive goes pending.
					if (!willRaiseEvent)
						ProcessReceive(ClientSocket.ReceiveSAEA);

					_connecting = false;
					if (syncContext != null)
						syncContext.Post(OnConnect, new StateArgument()
						{
							Data = null,
							DataType = 0,
							RemoteEndPoint = connectEventArgs.RemoteEndPoint,
							LocalEndPoint = connectEventArgs.ConnectSocket.LocalEndPoint,
							Guid = Guid.NewGuid(),
							SocketError = connectEventArgs.SocketError
						});
					else
						OnConnect(new StateArgument()
						{
							Data = null,
							DataType = 0,
							RemoteEndPoint = connectEventArgs.RemoteEndPoint,
							LocalEndPoint = connectEventArgs.ConnectSocket.LocalEndPoint,
							Guid = Guid.NewGuid(),
							SocketError = connectEventArgs.SocketError
						});
				}
				catch (Exception)
				{
				}
			}
			else
			{
				_connecting = false;
				ProcessConnectionError(connectEventArgs);
			}
		}

		/// <summary>
		/// Reports a failed connect through ConnectionProblem with the args' SocketError. It then
		/// either runs the full disconnect path or only closes the socket.
		/// </summary>
		private void ProcessConnectionError(SocketAsyncEventArgs connectEventArgs)
		{
			try
			{
				if (syncContext != null)
					syncContext.Post(OnConnectionProblem, new StateArgument()
					{
						Data = null,
						DataType = 0,
						RemoteEndPoint = connectEventArgs.RemoteEndPoint,
						LocalEndPoint = connectEventArgs.AcceptSocket.LocalEndPoint,
						SocketError = connectEventArgs.SocketError,
						Guid = Guid.NewGuid()
					});
				else
					OnConnectionProblem(new StateArgument()
					{
						Data = null,
						DataType = 0,
						RemoteEndPoint = connectEventArgs.RemoteEndPoint,
						LocalEndPoint = connectEventArgs.AcceptSocket.LocalEndPoint,
						SocketError = connectEventArgs.SocketError,
						Guid = Guid.NewGuid()
					});
			}
			catch (Exception)
			{
			}

			// Refused, timed-out and unreachable attempts are reported but skip the disconnect
			// path, so no Disconnecting event follows them; their socket is closed.
			if (connectEventArgs.SocketError != SocketError.ConnectionRefused
			&& connectEventArgs.SocketError != SocketError.TimedOut
			&& connectEventArgs.SocketError != SocketError.HostUnreachable)
				CloseClientSocket(connectEventArgs);
			else
				connectEventArgs.AcceptSocket.Close();
		}
		private void ProcessReceive(SocketAsyncEventArgs e)
		{
			UserToken token = e.UserToken as UserToken;
			// A zero-byte read means the peer closed the connection; that case and any socket
			// error end the connection through CloseClientSocket.
			if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success)
			{
				token.ReceiveDataOperator.HandleData(e);
				try
				{
					// Re-arms the receive; synchronous completions recurse here instead of raising
					// Completed.
					if (!ClientSocket.Socket.ReceiveAsync(e))
						ProcessReceive(e);
				}
				catch (Exception)
				{
				}
			}
			else
			{
				CloseClientSocket(e);
			}
		}

		public bool Connected
		{
			// Reports false while no socket has been created.
			get { return ClientSocket.Socket?.Connected ?? false; }
		}
		/// <summary>
		/// Runs when SendData starts it and after each completed send. It copies the next block
		/// from the send operator into the args' buffer and sends it, stopping when GetNextBlock
		/// returns null. If the socket is gone or disconnected, nothing is sent, while a send error
		/// closes the connection.
		/// </summary>
		private void ProcessSend(SocketAsyncEventArgs e)
		{
			var token = (UserToken)e.UserToken;
			if (e.SocketError == SocketError.Success)
			{
				if (ClientSocket.Socket != null)
				{
					if (ClientSocket.Socket.Connected)
					{
						byte[] data = token.SendDataOperator.GetNextBlock();
						if (data != null)
						{
							// BlockCopy throws if the block is longer than the buffer space after
							// e.Offset.
							System.Buffer.BlockCopy(data, 0, e.Buffer, e.Offset, data.Length);
							// Narrows the send count to this block's length, so only its bytes go
							// out.
							e.SetBuffer(e.Offset, data.Length);
							if (!ClientSocket.Socket.SendAsync(e))
								ProcessSend(e);
						}
						return;
					}
				}
			}
			else
			{
				CloseClientSocket(e);
			}
		}

		/// <summary>
		/// Only a false return from AddMessage starts ProcessSend here; later blocks are sent from
		/// the completion path.
		/// </summary>
		public bool SendData(byte[] Data, int DataType)
		{
			lock (lockobj)
				if (!(ClientSocket.SendSAEA.UserToken as UserToken).SendDataOperator.AddMessage(Data, DataType))
					ProcessSend(ClientSocket.SendSAEA);
			return true;
		}

		/// <summary>
		/// Every args object's Completed handler lands here, and LastOperation picks the step;
		/// Connect and Disconnect both arrive on connectEventArg.
		/// </summary>
		private void IO_Completed(object sender, SocketAsyncEventArgs e)
		{
			switch (e.LastOperation)
			{
				case SocketAsyncOperation.Receive:
					ProcessReceive(e);
					break;
				case SocketAsyncOperation.Send:
					ProcessSend(e);
					break;
				case SocketAsyncOperation.Connect:
					ProcessConnect(e);
					break;
				case SocketAsyncOperation.Disconnect:
					ProcessDisconnect(e);
					break;
			}
		}

		private void ProcessDisconnect(SocketAsyncEventArgs e)
		{
			// The receive and the send can both fail on one drop; only the first tears down.
			lock (disconnectLock)
			{
				if (disconnectProcessInProgress)
					return;
				disconnectProcessInProgress = true;
			}
			// The token belongs to whichever args failed, receive or send, and both tokens lose
			// their socket below.
			var token = e.UserToken as UserToken;
			try
			{
				if (ClientSocket.Socket.Connected)
					ClientSocket.Socket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
			if ((token != null) && (token.Socket != null))
				token.Socket.Close();
			if (token != null)
				token.Socket = null;
			var sendToken = ClientSocket.SendSAEA.UserToken as UserToken;
			if (sendToken != null)
				sendToken.Socket = null;

			// NoExecuteDisconnectEvent is set by StartDisconnect on the receive token and
			// suppresses Disconnecting.
			if (token != null)
				if (!token.NoExecuteDisconnectEvent)
				{
					if (syncContext != null)
						syncContext.Post(OnDisconnect, new StateArgument()
						{
							Data = null,
							DataType = 0,
							RemoteEndPoint = e.RemoteEndPoint,
							LocalEndPoint = null,
							Guid = Guid.NewGuid(),
							SocketError = e.SocketError
						});
					else
						OnDisconnect(new StateArgument()
						{
							Data = null,
							DataType = 0,
							RemoteEndPoint = e.RemoteEndPoint,
							LocalEndPoint = null,
							Guid = Guid.NewGuid(),
							SocketError = e.SocketError
						});
				}

			ClientSocket.Reset(BufferManager, IO_Completed);
			if (ClientSocket.Socket != null)
				ClientSocket.Socket.Close();
			// The flag is cleared last, after Reset, so a second failure arriving during teardown
			// still returns early.
			disconnectProcessInProgress = false;
		}

		/// <summary>
		/// Shuts the socket down in both directions, ignoring errors such as a socket that is
		/// already closed, then hands off to ProcessDisconnect.
		/// </summary>
		private void CloseClientSocket(SocketAsyncEventArgs e)
		{
			try
			{
				if (ClientSocket.Socket.Connected)
					ClientSocket.Socket.Shutdown(SocketShutdown.Both);
			}
			catch (Exception)
			{
			}
			ProcessDisconnect(e);
		}

		/// <summary>
		/// Any exception is swallowed, including one from calling this before Start, when
		/// connectEventArg is still null.
		/// </summary>
		public void Disconnect()
		{
			try
			{
				StartDisconnect(connectEventArg);
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Shuts down and starts DisconnectAsync on the connect args, whose completion reaches
		/// ProcessDisconnect through IO_Completed. It then disconnects synchronously if still
		/// connected and closes the socket whatever happened.
		/// </summary>
		private void StartDisconnect(SocketAsyncEventArgs connectEventArg, bool NoExecuteDisconnectedEvent = false)
		{
			if (ClientSocket.Socket != null)
			{
				if (ClientSocket.Socket.Connected)
				{
					ClientSocket.Socket.Shutdown(SocketShutdown.Both);
					if (!ClientSocket.Socket.DisconnectAsync(connectEventArg))
						ProcessDisconnectAndCloseSocket(connectEventArg);
				}
			}
			var clientSocket = ClientSocket;
			(clientSocket.ReceiveSAEA.UserToken as UserToken).NoExecuteDisconnectEvent = NoExecuteDisconnectedEvent;
			try
			{
				if (clientSocket != null)
				{
					if (clientSocket.Socket.Connected)
						clientSocket.Socket.Disconnect(true);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					clientSocket.Socket.Shutdown(SocketShutdown.Both);
				}
				catch
				{
				}
				// Close(1) gives queued data up to one second to be sent before the socket is
				// released.
				clientSocket.Socket.Close(1);
			}
		}
		private void ProcessDisconnectAndCloseSocket(SocketAsyncEventArgs receiveSendEventArgs)
		{

		}
		/// <summary>
		/// These helpers take object so they fit SendOrPostCallback for syncContext.Post and can
		/// also be called directly.
		/// </summary>
		private void OnDataReceived(object arg)
		{
			var e = (StateArgument)arg;
			if (DataReceived != null) DataReceived(e.Guid, e.DataType, e.Data, e.RemoteEndPoint);
		}
		private void OnConnect(object arg)
		{
			var e = (StateArgument)arg;
			if (Connecting != null) Connecting(e.Guid, e.RemoteEndPoint, e.LocalEndPoint);
		}
		private void OnDisconnect(object arg)
		{
			var e = (StateArgument)arg;
			if (Disconnecting != null) Disconnecting(e.Guid, e.RemoteEndPoint, e.LocalEndPoint);
		}
		private void OnConnectionProblem(object arg)
		{
			var e = (StateArgument)arg;
			if (ConnectionProblem != null) ConnectionProblem(e.SocketError, e.RemoteEndPoint);
		}
		~Client()
		{
			Dispose();
		}

		/// <summary>
		/// Only shuts down and closes the socket, ignoring errors; the finalizer calls it too.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (ClientSocket.Socket?.Connected ?? false)
					ClientSocket.Socket.Shutdown(SocketShutdown.Both);
				ClientSocket.Socket?.Close();
			}
			catch (Exception)
			{
			}
		}
	}
}
