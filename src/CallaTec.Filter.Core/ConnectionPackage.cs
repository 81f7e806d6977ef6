/*
 * Plain data holder for one connection's receive and send buffers, counters, state flags and
 * native address pointers; every member is a settable property except Length.
 */
using System;

namespace CallaTec.Filter.Core
{
    public class ConnectionPackage
    {
        public byte[] Data { get; set; }

        public byte[] SendData { get; set; }

        public int CanReceiveCount { get; set; }

        public int CanSendCount { get; set; }

        public ulong id { get; set; }

        public bool Closed { get; set; }
        public bool Suspended { get; set; }
        public bool CanSend { get; set; }
        public bool WillClose { get; set; }
        public bool CanReceive { get; set; }
        public IntPtr RemoteAddress
        {
            get; set;
        }
        public IntPtr Options { get; set; }
        public int ReadOffset { get; set; }
        public int EndOffset { get; set; }
        /// <summary>
        /// Bytes still unread between the two offsets, e.g. ReadOffset 10 and EndOffset 25 give 15;
        /// it goes negative if ReadOffset passes EndOffset.
        /// </summary>
        public int Length
        {
            get
            {
                return EndOffset - ReadOffset;
            }
        }
        public bool WillRemove
        {
            get; set;
        }
        public bool RemoveComplate
        {
            get; set;
        }
    }
}
