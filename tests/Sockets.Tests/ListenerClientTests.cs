using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CallaTec.SocketLibrary.Client;
using CallaTec.SocketLibrary.Server;
using Xunit;

namespace Sockets.Tests
{
    public class ListenerClientTests
    {
        const int Wait = 5000;

        // As ServerModel.StartListener binds it: IPv6Any where the OS has IPv6, so IPv4 clients
        // must get through the dual-mode socket.
        static SocketListener StartListener(int port, BlockingCollection<Guid> connected, BlockingCollection<Guid> disconnected,
            BlockingCollection<Tuple<Guid, int, byte[]>> received)
        {
            var listener = new SocketListener(4, 8192);
            listener.Init();
            listener.Connected += (guid, remote, local) => connected.Add(guid);
            listener.Disconnected += (guid, remote, local) => disconnected.Add(guid);
            listener.DataReceived += (guid, type, data, remote) => received.Add(Tuple.Create(guid, type, data));
            listener.Start(new IPEndPoint(Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any, port));
            return listener;
        }

        /// <summary>
        /// Fails the test after five seconds instead of blocking the run forever.
        /// </summary>
        static T Take<T>(BlockingCollection<T> items)
        {
            T item;
            Assert.True(items.TryTake(out item, Wait), "timed out");
            return item;
        }

        static byte[] Bytes(int length, int seed)
        {
            // The byte cast wraps, so the pattern repeats. For example, i = 40 and seed 1 give
            // 281, stored as 25. Distinct seeds keep the messages apart.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        [Fact]
        public void MessagesOfEveryTypeAndSizeTravelBothWays()
        {
            var connected = new BlockingCollection<Guid>();
            var received = new BlockingCollection<Tuple<Guid, int, byte[]>>();
            var listener = StartListener(43191, connected, new BlockingCollection<Guid>(), received);
            var client = new Client(4096);
            client.Init();
            var clientConnecting = new BlockingCollection<Guid>();
            client.Connecting += (guid, remote, local) => clientConnecting.Add(guid);
            var clientReceived = new BlockingCollection<Tuple<Guid, int, byte[]>>();
            client.DataReceived += (guid, type, data, remote) => clientReceived.Add(Tuple.Create(guid, type, data));
            try
            {
                Assert.True(client.Start(new IPEndPoint(IPAddress.Loopback, 43191)));
                // Both sides' connect events are awaited before sending; a message sent before the
                // client's Connecting would be dropped.
                Guid socketGuid = Take(connected);
                Take(clientConnecting);
                // A small one, an empty one, one far larger than either side's buffer, then a small one.
                var messages = new[] { Tuple.Create(0, Bytes(10, 1)), Tuple.Create(8, new byte[0]),
                    Tuple.Create(3, Bytes(300000, 2)), Tuple.Create(18, Bytes(5, 3)) };
                foreach (var m in messages)
                {
                    Assert.True(client.SendData(m.Item2, m.Item1));
                    // Replies carry the type plus 100, so a type echoed back by mistake would not
                    // match.
                    Assert.True(listener.SendData(socketGuid, m.Item2, m.Item1 + 100));
                }
                // Each side must receive in send order, with type and bytes intact. This includes
                // the empty payload and the 300000 bytes spread over many buffer reads.
                foreach (var m in messages)
                {
                    var atServer = Take(received);
                    Assert.Equal(socketGuid, atServer.Item1);
                    Assert.Equal(m.Item1, atServer.Item2);
                    Assert.Equal(m.Item2, atServer.Item3);
                    var atClient = Take(clientReceived);
                    Assert.Equal(m.Item1 + 100, atClient.Item2);
                    Assert.Equal(m.Item2, atClient.Item3);
                }
                // Sending to a connection the listener does not know returns false.
                Assert.False(listener.SendData(Guid.NewGuid(), new byte[1], 0));
            }
            finally
            {
                client.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void WhatIsSentJustBeforeDisconnectArrives()
        {
            var connected = new BlockingCollection<Guid>();
            var listener = StartListener(43193, connected, new BlockingCollection<Guid>(), new BlockingCollection<Tuple<Guid, int, byte[]>>());
            var client = new Client(4096);
            client.Init();
            var clientReceived = new BlockingCollection<Tuple<Guid, int, byte[]>>();
            client.DataReceived += (guid, type, data, remote) => clientReceived.Add(Tuple.Create(guid, type, data));
            try
            {
                // As ServerModel tells a displaced station: a message (here one of many blocks),
                // then the disconnect at once.
                client.Start(new IPEndPoint(IPAddress.Loopback, 43193));
                Guid socketGuid = Take(connected);
                listener.SendData(socketGuid, Bytes(300000, 5), 7);
                // Disconnect follows the send at once. The assertion below requires all queued
                // blocks to reach the client before the socket closes.
                listener.Disconnect(socketGuid, false);
                Assert.Equal(Bytes(300000, 5), Take(clientReceived).Item3);
            }
            finally
            {
                client.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void DisconnectsReachTheOtherSideAndTheClientConnectsAgain()
        {
            var connected = new BlockingCollection<Guid>();
            var disconnected = new BlockingCollection<Guid>();
            var received = new BlockingCollection<Tuple<Guid, int, byte[]>>();
            var listener = StartListener(43192, connected, disconnected, received);
            var client = new Client(4096);
            client.Init();
            var end = new IPEndPoint(IPAddress.Loopback, 43192);
            var clientConnecting = new BlockingCollection<Guid>();
            client.Connecting += (guid, remote, local) => clientConnecting.Add(guid);
            var clientDisconnecting = new BlockingCollection<Guid>();
            client.Disconnecting += (guid, remote, local) => clientDisconnecting.Add(guid);
            try
            {
                // The listener drops the client without its own event: the client hears of it
                // and, once the drop has run its course, connects again.
                client.Start(end);
                Guid first = Take(connected);
                listener.Disconnect(first, true);
                Take(clientDisconnecting);
                Guid ignored;
                // The 500 ms window shows that the listener raised no Disconnected of its own for
                // the drop.
                Assert.False(disconnected.TryTake(out ignored, 500));
                Assert.True(client.Start(end));
                Guid second = Take(connected);
                // A reconnection gets a new guid, never the dropped one.
                Assert.NotEqual(first, second);

                // The client leaves: the listener raises Disconnected for that connection.
                client.Disconnect();
                Assert.Equal(second, Take(disconnected));

                // What is sent while disconnected is dropped and does not stop later sends.
                client.SendData(Bytes(3, 9), 6);

                // Connected again once Disconnect's last completion has run on its I/O thread,
                // the same client still sends and is heard.
                Thread.Sleep(300);
                // Drains stale Connecting events so that the Take below waits for the new
                // connection's event.
                while (clientConnecting.TryTake(out ignored))
                {
                }
                Assert.True(client.Start(end));
                Guid third = Take(connected);
                // A message sent before the client's own Connecting would be dropped.
                Take(clientConnecting);
                client.SendData(Bytes(9000, 4), 5);
                var atServer = Take(received);
                Assert.Equal(third, atServer.Item1);
                Assert.Equal(5, atServer.Item2);
                Assert.Equal(Bytes(9000, 4), atServer.Item3);
            }
            finally
            {
                client.Dispose();
                listener.Stop();
            }
        }
    }
}
