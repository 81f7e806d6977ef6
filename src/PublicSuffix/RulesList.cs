/*
 * Loads suffix rules from a UTF-8 file or stream. Empty lines and lines starting with // are
 * skipped, and RuleFactory turns every other line into a rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace PublicSuffix
{
    public class RulesList
    {
        public Rules.Rule[] FromFile(string file)
        {
            return File.ReadAllLines(file, Encoding.UTF8).Where(line => IsValidRule(line))
                       .Select(line => RuleFactory.Get(line))
                       .ToArray();
        }

        public Rules.Rule[] FromFile(Func<Stream> streamProvider)
        {
            // ToArray runs the lazy ReadLines to its end, so the stream is fully read and disposed
            // before this returns.
            return ReadLines(streamProvider, Encoding.UTF8).Where(line => IsValidRule(line))
                       .Select(line => RuleFactory.Get(line))
                       .ToArray();
        }

        private bool IsValidRule(string rule)
        {
            return !string.IsNullOrEmpty(rule) && !rule.StartsWith("//");
        }

        /// <summary>
        /// Nothing runs until enumeration starts. The stream is then requested and rewound, which
        /// needs a seekable stream. It is disposed when enumeration finishes or is abandoned.
        /// </summary>
        public IEnumerable<string> ReadLines(Func<Stream> streamProvider, Encoding encoding)
        {
            using (var stream = streamProvider()) {
                stream.Position = 0;

                using (var reader = new StreamReader(stream, encoding)){
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        yield return line;
                    }
                }
            }
        }
    }
}
