using System;
using System.Text;
using pfapinet;

namespace FilterEngine.Tests
{
    /// <summary>
    /// An HTTP object as the driver hands it to the filter: first line, headers and body streams.
    /// Client.Tests compiles this file too.
    /// </summary>
    static class HttpObjects
    {
        public static unsafe PFObject Http(PF_ObjectType type, string firstLine, string body, params string[] headers)
        {
            var obj = PFObject.create(type, 3);
            var header = new PFHeader();
            for (int i = 0; i < headers.Length; i += 2)
                header.Add(headers[i], headers[i + 1]);
            PFAPI.pf_writeHeader(obj.getStream(1), header);
            foreach (var part in new[] { Tuple.Create(0, firstLine + "\r\n"), Tuple.Create(2, body) })
            {
                var bytes = Encoding.UTF8.GetBytes(part.Item2);
                fixed (byte* p = bytes)
                    if (bytes.Length > 0)
                        obj.getStream(part.Item1).write((IntPtr)p, (uint)bytes.Length);
            }
            return obj;
        }
    }
}
