using System.Collections.Generic;
using System.Net.Sockets;

namespace CallaTec.SocketLibrary.Common
{
    /// <summary>
    /// One byte array cut into equal slices, one slice per SocketAsyncEventArgs; a freed slice is
    /// handed out again before a new one is cut.
    /// </summary>
    public class BufferManager
    {
        private readonly int numBytes;
        private readonly int bufferSize;
        private byte[] buffer;
        private int currentIndex;
        private readonly Stack<int> freeIndexPool = new Stack<int>();
        private readonly object lockObj = new object();

        public BufferManager(int totalBytes, int bufferSize)
        {
            numBytes = totalBytes;
            this.bufferSize = bufferSize;
        }

        public void InitBuffer()
        {
            buffer = new byte[numBytes];
        }

        /// <summary>
        /// False when every slice is in use.
        /// </summary>
        public bool SetBuffer(SocketAsyncEventArgs args)
        {
            lock (lockObj)
            {
                if (freeIndexPool.Count > 0)
                {
                    args.SetBuffer(buffer, freeIndexPool.Pop(), bufferSize);
                }
                else
                {
                    if (numBytes - bufferSize < currentIndex)
                        return false;
                    args.SetBuffer(buffer, currentIndex, bufferSize);
                    currentIndex += bufferSize;
                }
            }
            return true;
        }

        public void FreeBuffer(SocketAsyncEventArgs args)
        {
            lock (lockObj)
                freeIndexPool.Push(args.Offset);
        }
    }
}
