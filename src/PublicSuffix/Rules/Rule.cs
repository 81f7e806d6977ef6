/*
 * Base for suffix rules. It keeps the rule's labels lowercased and reversed so the top level comes
 * first. It tests a host's labels against them and splits a matching host into suffix, main domain
 * and subdomain. Parser decides which rule does the parsing.
 */
using System;
using System.Linq;

namespace PublicSuffix.Rules
{
    public abstract class Rule
    {
        public string Name { get; set; }
        public string Value { get; set; }

        private string[] _Parts;

        public Rule(string name)
        {
            Name = name.ToLowerInvariant();
            _Parts = Name.Split('.').Reverse().ToArray();
            Value = Name;
        }

        public string[] Parts
        {
            get { return _Parts; }
            set { _Parts = value; }
        }

        public int Length
        {
            get { return Parts.Length; }
        }

        public override string ToString()
        {
            return Name;
        }

        public virtual bool IsMatch(string url)
        {
            var host = Canonicalize(url);
            return IsMatch(url, host);
        }
        
        /// <summary>
        /// Labels are compared from the top level down. A '*' rule label accepts any host label,
        /// and host labels past the rule's length are ignored. Example: *.ck against a.b.ck
        /// compares ck to ck and * to b, so it matches.
        /// </summary>
        public virtual bool IsMatch(string url, string[] host)
        {
            // A rule longer than the host never matches it.
            var isMatch = Length <= host.Length;
            for (int i = 0; i < host.Length; i++)
            {
                if (i < Length)
                {
                    var part1 = Parts[i];
                    if (part1 != (host[i]) && part1 != "*")
                    {
                        isMatch = false;
                    }
                }
            }

            return isMatch;
        }

        
        /// <summary>
        /// The first Length labels form the suffix, the next label is the main domain and the rest
        /// form the subdomain. First throws if the host has no label beyond the suffix.
        /// </summary>
        public virtual Domain Parse(string url)
        {
            var host = Canonicalize(url);
            return new Domain
           {
               TLD = string.Join(".", host.Take(Length).Reverse().ToArray()),
               MainDomain = host.Skip(Length).First(),
               SubDomain = string.Join(".", host.Skip(Length+1).Reverse().ToArray())
           };
        }

        /// <summary>
        /// Unlike Parser.Canonicalize, this does not IDN-decode labels.
        /// </summary>
        public string[] Canonicalize(string url)
        {
            var uri = new Uri(url);
            return uri.DnsSafeHost.Split('.').Reverse().ToArray();
        }
    }
}
