/*
 * Checks and normalizes host names with public-suffix parsers held in static fields. Each of the
 * three parsers loads its rules from a caller's stream through the same static RulesList. The
 * general parser is built once by init, while the allow and block parsers are replaced on every
 * call to their init methods. IsIn tests a URL against the allow or block parser, and the domain,
 * TLD and validation helpers use the general parser, so they yield null or false until init has
 * run. FixUrl and the IP checks need no parser.
 */
namespace CallaTec.Filter.Utilities
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using PublicSuffix;

    public static class URLUtility
    {
        public static void init(Stream stream)
        {
            // Only the first call builds the parser; later calls leave it unchanged and never read
            // their stream.
            if (Parser == null)
            {
                Parser =
                     new Parser(list.FromFile(() =>
                {
                    return
                        stream;
                })); ;
                Initialized = true;
            }
        }
        public static void initAllowParser(Stream stream)
        {
            // Unlike init, this replaces any existing allow parser on every call.
            AllowParser =
                    new Parser(list.FromFile(() =>
               {
                   return
                       stream;
               })); ;
        }
        public static void initBlockParser(Stream stream)
        {
            BlockParser =
                    new Parser(list.FromFile(() =>
               {
                   return
                       stream;
               })); ;
        }

        public static bool IsIn(string url, bool allow, out string tld)
        {
            tld = "";
            try
            {
                // Only the text before the first "-/-|-/-" counts, so "a.com-/-|-/-x" is tested as
                // "a.com"; without the separator the whole string is used.
                url = url.Split(new string[] { "-/-|-/-" }, StringSplitOptions.None)[0];
                if (string.IsNullOrWhiteSpace(url))
                {
                    return false;
                }
                // When the chosen list was never loaded, the answer is false rather than an
                // exception.
                if (AllowParser == null && allow)
                {
                    return false;
                }
                if (BlockParser == null && !allow)
                {
                    return false;
                }

                var domain = allow ? AllowParser.Parse("http://" + url) : BlockParser.Parse("http://" + url);

                // tld is assigned before validity is checked, so it can hold a value even when the
                // method returns false.
                tld = domain.TLD;

                return domain != null && domain.IsValid;
            }
            catch
            {
            }
            // Any exception, including a null url, ends here with false.
            return false;
        }

        static RulesList list = new RulesList();
        static Parser Parser = null;
        static Parser AllowParser = null;
        static Parser BlockParser = null;
        public static bool Initialized { get; set; } = false;

        public static string FixUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return "";
            }
            if (url.IndexOf("https://") == 0)
            {
                url = url.Substring("https://".Length);
            }

            if (url.IndexOf("http://") != 0)
                url = "http://" + url;


            try
            {
                Uri uri = new Uri(url);
                string host = uri.Host;
                var path = uri.PathAndQuery;
                // A bare root path is dropped, so "example.com/" becomes "example.com".
                path = path.Trim() == "/" ? "" : path;
                if (host.StartsWith("www."))
                {
                    host = host.Substring("www.".Length);
                }
                if (host.StartsWith("www"))
                {
                    for (int i = 1; i < 4; i++)
                    {
                        if (host.StartsWith("www" + i + "."))
                        {
                            host = host.Substring(("www" + i + ".").Length);
                        }
                    }
                }
                // Only one trailing slash is removed, so "/a/" becomes "/a".
                if (path.EndsWith("/"))
                {
                    int last = path.LastIndexOf("/");
                    path = path.Substring(0, last);
                }
                return host + path;
            }
            catch (Exception)
            {
                // A string Uri cannot parse yields null, whereas empty input yields "".
                return null;
            }

        }

        /// <summary>
        /// Returns the registered domain when the general parser finds it valid; an invalid result
        /// or any exception, such as an uninitialized parser, gives null.
        /// </summary>
        public static string OnlyDomainFromWithSubdomains(string domainwithsubdomains)
        {
            try
            {
                var domain = Parser.Parse("http://" + domainwithsubdomains);

                if (domain.IsValid)
                {
                    return domain.RegisteredDomain;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static string GetTLD(string Url)
        {
            try
            {
                // Unlike the other helpers, the scheme is added only when neither prefix is
                // present.
                if (!Url.StartsWith("http://") && !Url.StartsWith("https://"))
                {
                    Url = "http://" + Url;
                }

                Domain domain = Parser.Parse(Url);

                if (domain.IsValid)
                {
                    return domain.TLD;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Without a try block, parse exceptions reach the caller; null comes back only when init
        /// has not run.
        /// </summary>
        public static string OnlyDomainForQuery(string domainwithsubdomains)
        {
            if (Parser != null)
                return Parser.Parse("http://" + domainwithsubdomains).RegisteredDomain;
            else
                return null;
        }

        public static bool DomainValidate(string url)
        {
            try
            {
                return Parser.Parse("http://" + url).IsValid;

            }
            catch
            {
            }
            return false;
        }

        public static bool IsIP6(string addr)
        {
            IPAddress ip;
            // TryParse also accepts IPv4 text, so the address family check is what limits the
            // result to IPv6.
            bool success = IPAddress.TryParse(addr, out ip);
            return success && ip.AddressFamily == AddressFamily.InterNetworkV6;
        }
        public static bool IsIP4(string addr)
        {
            bool result = false;
            try
            {
                result = Regex.IsMatch(addr, @"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}$") && addr.Split('.').All(octet => int.Parse(octet) <= 255);
            }
            catch
            {

            }
            return result;
        }
    }
}
