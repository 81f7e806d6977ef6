// STAND-IN for the protocol-filter part (pfapinet) of the traffic-filter driver SDK that the filter
// engine (CallaTec.Filter.Core) is built on. The real one parses the driver's TCP streams into HTTP objects in a
// native Windows DLL and cannot be had, so this file holds only the members the engine calls, written
// from those calls. Objects live in memory: their streams read, write, seek and size; headers are
// parsed from and written as "Name: value" lines; a posted object goes to FilterDriverSdk.Network,
// which stands for the network. pf_getNFEventHandler gives a real unmanaged table of function
// pointers whose functions hand the driver's events to the PFEventsDefault that pf_init registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using nfapinet;

namespace pfapinet
{
    public enum PF_ObjectType
    {
        OBJ_HTTP_REQUEST,
        OBJ_HTTP_RESPONSE,
        OBJ_CERTIFICATE,
        OBJ_PEER_DATA,
        OBJ_PEER_CONNECTED_DATA,
        OBJ_SMTP_CMD
    }

    public enum PF_FilterType
    {
        OBJ_NONE,
        OBJ_ALL,
        OBJ_HTTP_REQUEST,
        OBJ_HTTP_RESPONSE
    }

    [Flags]
    public enum PF_FilterFlags
    {
        HTTP_FLAG_METHOD_GET = 1,
        HTTP_FLAG_METHOD_POST = 2,
        HTTP_FLAG_URL = 4,
        HTTP_RESPONSE_FLAG_CONTENT_TYPE = 8,
        HTTP_RESPONSE_FLAG_STATUS_CODE = 16,
        TCP_FLAG_CONNECTING = 32,
        TCP_FLAG_INBOUND = 64
    }

    public enum PF_OpTarget
    {
        PF_OP_TARGET_KEEP_ALIVE
    }

    public enum PF_DATA_PART_CHECK_RESULT
    {
        PF_DATA_PART_CHECK_RESULT_FILTER,
        PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA,
        PF_DATA_PART_CHECK_RESULT_NEED_MORE_DATA_AND_KILL_FOR_IE
    }

    /// <summary>
    /// A byte stream of an object; reads and writes move the position.
    /// </summary>
    public class PFStream
    {
        private MemoryStream data = new MemoryStream();

        public ulong size()
        {
            return (ulong)data.Length;
        }

        public uint read(IntPtr buffer, uint length)
        {
            var bytes = new byte[length];
            int read = data.Read(bytes, 0, (int)length);
            Marshal.Copy(bytes, 0, buffer, read);
            return (uint)read;
        }

        public uint write(IntPtr buffer, uint length)
        {
            var bytes = new byte[length];
            Marshal.Copy(buffer, bytes, 0, (int)length);
            data.Write(bytes, 0, (int)length);
            return length;
        }

        public long seek(long offset, int origin)
        {
            return data.Seek(offset, (SeekOrigin)origin);
        }

        /// <summary>
        /// Empties the stream.
        /// </summary>
        public void reset()
        {
            data.SetLength(0);
        }

        internal byte[] ToArray()
        {
            return data.ToArray();
        }

        internal void Write(byte[] bytes)
        {
            data.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// An HTTP object as streams: for HTTP, 0 the first line, 1 the header lines, 2 the body.
    /// </summary>
    public class PFObject
    {
        private PF_ObjectType type;
        private PFStream[] streams;

        public static PFObject create(PF_ObjectType type, int nStreams)
        {
            var obj = new PFObject();
            obj.type = type;
            obj.streams = Enumerable.Range(0, nStreams).Select(u => new PFStream()).ToArray();
            return obj;
        }

        /// <summary>
        /// null for a stream the object does not have.
        /// </summary>
        public PFStream getStream(int index)
        {
            return index < streams.Length ? streams[index] : null;
        }

        public PF_ObjectType getType()
        {
            return type;
        }

        /// <summary>
        /// A copy that the caller owns and may post later; the library drops the original, which is
        /// left empty.
        /// </summary>
        public PFObject detach()
        {
            var copy = create(type, streams.Length);
            for (int i = 0; i < streams.Length; i++)
            {
                copy.streams[i].Write(streams[i].ToArray());
                copy.streams[i].seek(0, 0);
                streams[i].reset();
            }
            return copy;
        }

        /// <summary>
        /// Objects of read-only connections cannot be changed; the stand-in delivers none.
        /// </summary>
        public bool isReadOnly()
        {
            return false;
        }

        public void free()
        {
            streams = new PFStream[0];
        }

        internal byte[][] ToArrays()
        {
            return streams.Select(u => u.ToArray()).ToArray();
        }

        internal void Rewind()
        {
            foreach (var stream in streams)
                stream.seek(0, 0);
        }
    }

    /// <summary>
    /// Header fields in their order; names compare without case, as HTTP's do.
    /// </summary>
    public class PFHeader
    {
        private List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The first value of the field, null when absent; setting replaces it or adds the field.
        /// </summary>
        public string this[string name]
        {
            get
            {
                var field = fields.FirstOrDefault(u => string.Equals(u.Key, name, StringComparison.OrdinalIgnoreCase));
                return field.Key == null ? null : field.Value;
            }
            set
            {
                int index = fields.FindIndex(u => string.Equals(u.Key, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    fields.Add(new KeyValuePair<string, string>(name, value));
                else
                    fields[index] = new KeyValuePair<string, string>(name, value);
            }
        }

        public void Add(string name, string value)
        {
            fields.Add(new KeyValuePair<string, string>(name, value));
        }

        public void Remove(string name)
        {
            fields.RemoveAll(u => string.Equals(u.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        internal IEnumerable<KeyValuePair<string, string>> Fields
        {
            get { return fields; }
        }
    }

    /// <summary>
    /// The callbacks of the protocol filter; a filter overrides those it needs.
    /// </summary>
    public class PFEventsDefault
    {
        public virtual NF_STATUS tcpSetConnectionState(ulong id, int suspended)
        {
            return NF_STATUS.NF_STATUS_SUCCESS;
        }

        public virtual void tcpConnected(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
        }

        public virtual void tcpClosed(ulong id, NF_TCP_CONN_INFO pConnInfo)
        {
        }

        public virtual void dataAvailable(ulong id, ref PFObject pObject)
        {
            PFAPI.pf_postObject(id, ref pObject);
        }

        public virtual PF_DATA_PART_CHECK_RESULT dataPartAvailable(ulong id, ref PFObject pObject)
        {
            return PF_DATA_PART_CHECK_RESULT.PF_DATA_PART_CHECK_RESULT_FILTER;
        }
    }

    public static class PFAPI
    {
        internal static PFEventsDefault Events;
        private static string rootSSLCertSubject;
        private static Encoding headerEncoding = Encoding.GetEncoding("iso-8859-1");

        // The protocol filter's own handlers of the driver's events, kept alive for the table.
        private static NF_EventHandlerInternal handlers = new NF_EventHandlerInternal()
        {
            threadStart = () => { },
            threadEnd = () => { },
            tcpConnectRequest = (ulong id, ref NF_TCP_CONN_INFO info) => { },
            tcpConnected = (ulong id, ref NF_TCP_CONN_INFO info) => { Events?.tcpConnected(id, info); },
            tcpClosed = (ulong id, ref NF_TCP_CONN_INFO info) => { Events?.tcpClosed(id, info); },
            tcpReceive = (id, buf, len) => { },
            tcpSend = (id, buf, len) => { FilterDriverSdk.Network.Send(id, IntPtr.Zero, buf, len); },
            tcpCanReceive = id => { },
            tcpCanSend = id => { },
            udpCreated = (ulong id, ref NF_UDP_CONN_INFO info) => { },
            udpConnectRequest = (ulong id, ref NF_UDP_CONN_REQUEST request) => { },
            udpClosed = (ulong id, ref NF_UDP_CONN_INFO info) => { },
            udpReceive = (id, remoteAddress, buf, len, options) => { },
            udpSend = (id, remoteAddress, buf, len, options) => { FilterDriverSdk.Network.Send(id, remoteAddress, buf, len); },
            udpCanReceive = id => { },
            udpCanSend = id => { }
        };

        private static IntPtr handlerTable;
        private static object syncObj = new object();

        public static bool pf_init(PFEventsDefault events, string folder)
        {
            Events = events;
            return true;
        }

        public static void pf_free()
        {
            Events = null;
        }

        public static void pf_setRootSSLCertSubject(string subject)
        {
            rootSSLCertSubject = subject;
        }

        /// <summary>
        /// The library's table of handlers for the driver's events, to be called before its own
        /// work by whoever wraps it. It stays valid for the life of the process.
        /// </summary>
        public static IntPtr pf_getNFEventHandler()
        {
            lock (syncObj)
            {
                if (handlerTable == IntPtr.Zero)
                {
                    handlerTable = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NF_EventHandlerInternal)));
                    Marshal.StructureToPtr(handlers, handlerTable, false);
                }
                return handlerTable;
            }
        }

        /// <summary>
        /// Filters are not modelled: every object delivered reaches the registered events.
        /// </summary>
        public static void pf_addFilter(ulong id, PF_FilterType type, PF_FilterFlags flags, PF_OpTarget target, PF_FilterType typeBefore)
        {
        }

        /// <summary>
        /// Sends the object on the connection, as it is now.
        /// </summary>
        public static void pf_postObject(ulong id, ref PFObject pObject)
        {
            FilterDriverSdk.Network.Post(id, pObject.getType(), pObject.ToArrays());
        }

        /// <summary>
        /// The header lines of the stream, up to the first empty line; lines without ':' are
        /// skipped.
        /// </summary>
        public static PFHeader pf_readHeader(PFStream stream)
        {
            var header = new PFHeader();
            if (stream == null)
                return header;
            foreach (var line in headerEncoding.GetString(stream.ToArray()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (line.Length == 0)
                    break;
                int colon = line.IndexOf(':');
                if (colon > 0)
                    header.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
            }
            return header;
        }

        /// <summary>
        /// Replaces the stream's content with the header lines and the empty line that ends them.
        /// </summary>
        public static void pf_writeHeader(PFStream stream, PFHeader header)
        {
            stream.reset();
            var text = new StringBuilder();
            foreach (var field in header.Fields)
                text.Append(field.Key).Append(": ").Append(field.Value).Append("\r\n");
            text.Append("\r\n");
            stream.Write(headerEncoding.GetBytes(text.ToString()));
        }
    }
}
