/*
 * Declares the callback signatures for received messages, connects, disconnects and connection
 * errors, plus a send hook and an interface for pluggable data handling.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CallaTec.SocketLibrary.Common
{
    public delegate bool SendData(byte[] data);
    public interface ISocketDataOperation
    {
        event SendData SendData;
        void DataRetrived(byte[] data);
    }
    enum ARGUMENTTYPE
    {
        Send,
        Receive
    }
    /// <summary>
    /// MessageType carries the message type reported alongside each message.
    /// </summary>
    public delegate void DataReceived(Guid SocketGuid, int MessageType, byte[] Data, EndPoint RemoteEndPoint);
    public delegate void ConnectDisconnect(Guid SocketGuid, EndPoint RemoteEndPoint, EndPoint LocalEndPoint);
    public delegate void ConnectionProblem(SocketError Error, EndPoint RemoteEndPoint);
}
