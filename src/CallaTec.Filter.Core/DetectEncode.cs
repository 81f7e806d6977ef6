using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CallaTec.Filter.Core
{
    static class DetectEncode
    {
        private static readonly Regex charsetRegExp = new Regex(@"charset\s*=\s*[""']?([\w\-:]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The encoding of text: its byte order mark, else the charset it names in its first
        /// taster bytes (a meta tag), else UTF-8 when those bytes are valid UTF-8, else the
        /// system's code page.
        /// </summary>
        public static Encoding detectTextEncoding(byte[] bytes, int taster)
        {
            if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                return Encoding.UTF8;
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                return Encoding.Unicode;
            if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                return Encoding.BigEndianUnicode;

            var length = Math.Min(bytes.Length, taster);
            var charset = charsetRegExp.Match(Encoding.ASCII.GetString(bytes, 0, length));
            if (charset.Success)
            {
                try
                {
                    return Encoding.GetEncoding(charset.Groups[1].Value);
                }
                catch (ArgumentException)
                {
                }
            }
            // The taste ends before a character cut off at its end.
            while (length > 0 && length < bytes.Length && (bytes[length] & 0xC0) == 0x80)
                length--;
            try
            {
                new UTF8Encoding(false, true).GetString(bytes, 0, length);
                return Encoding.UTF8;
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Default;
            }
        }
    }
}
