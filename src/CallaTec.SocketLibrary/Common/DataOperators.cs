using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace CallaTec.SocketLibrary.Common
{
    public delegate void DataOperatorDataComplete(byte[] Data, int MessageType, Guid Guid);

    /// <summary>
    /// Reassembles the frames of one connection. A frame is the payload length (int32), the
    /// message type (int32), then the payload; a frame may span any number of receives and a
    /// receive may hold any number of frames.
    /// </summary>
    public class ReceiveDataOperator
    {
        internal const int HeaderLength = 8;
        private readonly UserToken token;
        private readonly byte[] header = new byte[HeaderLength];
        private int headerRead;
        private byte[] data;
        private int dataRead;
        private int messageType;

        public ReceiveDataOperator(UserToken token)
        {
            this.token = token;
        }

        public event DataOperatorDataComplete DataOperatorDataComplete;

        public void HandleData(SocketAsyncEventArgs e)
        {
            int offset = e.Offset;
            int remaining = e.BytesTransferred;
            while (remaining > 0)
            {
                if (data == null)
                {
                    int count = Math.Min(HeaderLength - headerRead, remaining);
                    Buffer.BlockCopy(e.Buffer, offset, header, headerRead, count);
                    headerRead += count;
                    offset += count;
                    remaining -= count;
                    if (headerRead < HeaderLength)
                        break;
                    data = new byte[BitConverter.ToInt32(header, 0)];
                    messageType = BitConverter.ToInt32(header, 4);
                    dataRead = 0;
                }
                int length = Math.Min(data.Length - dataRead, remaining);
                Buffer.BlockCopy(e.Buffer, offset, data, dataRead, length);
                dataRead += length;
                offset += length;
                remaining -= length;
                if (dataRead == data.Length)
                {
                    var complete = data;
                    data = null;
                    headerRead = 0;
                    if (DataOperatorDataComplete != null)
                        DataOperatorDataComplete(complete, messageType, token.Guid);
                }
            }
        }

        /// <summary>
        /// Drops a frame left half read by the connection that ended.
        /// </summary>
        public void Reset()
        {
            data = null;
            headerRead = 0;
        }
    }

    /// <summary>
    /// Queues framed messages and hands them out in blocks of at most the buffer size, in the
    /// order they were added. AddMessage and GetNextBlock may run on different threads.
    /// </summary>
    public class SendDataOperator
    {
        private readonly int bufferSize;
        private readonly Queue<byte[]> messages = new Queue<byte[]>();
        private byte[] current;
        private int position;
        private bool sending;
        private readonly object lockObj = new object();

        public SendDataOperator(int bufferSize)
        {
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// True when a send chain is already running and will take the message; false when the
        /// caller must start one with GetNextBlock.
        /// </summary>
        public bool AddMessage(byte[] Data, int MessageType)
        {
            var message = new byte[ReceiveDataOperator.HeaderLength + Data.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(Data.Length), 0, message, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(MessageType), 0, message, 4, 4);
            Buffer.BlockCopy(Data, 0, message, ReceiveDataOperator.HeaderLength, Data.Length);
            lock (lockObj)
            {
                messages.Enqueue(message);
                if (sending)
                    return true;
                sending = true;
                return false;
            }
        }

        /// <summary>
        /// True while a send chain runs, until GetNextBlock has handed out the last block.
        /// </summary>
        public bool Sending { get { lock (lockObj) return sending; } }

        /// <summary>
        /// The next block to send, or null when all is sent, which ends the chain.
        /// </summary>
        public byte[] GetNextBlock()
        {
            lock (lockObj)
            {
                if (current == null || position == current.Length)
                {
                    if (messages.Count == 0)
                    {
                        current = null;
                        sending = false;
                        return null;
                    }
                    current = messages.Dequeue();
                    position = 0;
                }
                int count = Math.Min(bufferSize, current.Length - position);
                var block = new byte[count];
                Buffer.BlockCopy(current, position, block, 0, count);
                position += count;
                return block;
            }
        }

        /// <summary>
        /// Drops what the connection that ended left unsent.
        /// </summary>
        public void Reset()
        {
            lock (lockObj)
            {
                messages.Clear();
                current = null;
                sending = false;
            }
        }
    }
}
