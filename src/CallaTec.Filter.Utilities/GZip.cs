namespace CallaTec.Filter.Utilities
{
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Gzip over the BinaryFormatter bytes of Extensions.Serialize: the format of the settings
    /// files, the licence token and the web service payloads.
    /// </summary>
    public class GZip
    {
        public byte[] Compress<T>(T obj)
        {
            byte[] data = obj.Serialize();
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public byte[] Decompress(byte[] data)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Data that is not gzip, is cut short or holds another type gives null (default), as
        /// callers read possibly damaged settings files without a try.
        /// </summary>
        public T Decompress<T>(byte[] data)
        {
            try
            {
                return Decompress(data).DeSerialize<T>();
            }
            catch
            {
                return default(T);
            }
        }
    }
}
