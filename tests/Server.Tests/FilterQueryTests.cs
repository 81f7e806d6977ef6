using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CallaTec.Filter.Commons;
using CallaTec.Filter.Resources;
using CallaTec.Filter.Server.Core;
using CallaTec.Filter.SocketMessages;
using CallaTec.Filter.Utilities;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// FilterQuery.CheckSite over the server's lists, with URLUtility read from the shipped
    /// suffix list as FilterServerCore.init does, and the candidates given by address prefix as
    /// the repository's query does.
    /// </summary>
    public class FilterQueryTests
    {
        /// <summary>
        /// The static constructor loads the suffix list once, before any case runs. The cases rely
        /// on it: "sub.bad.co.uk" must reduce to the entry "bad.co.uk", and an unknown suffix must
        /// give NotFound.
        /// </summary>
        static FilterQueryTests()
        {
            URLUtility.init(new MemoryStream(Resource.tld_names));
        }

        /// <summary>
        /// Item1 is the stored address, Item2 says whether it sits on the allowed list or the
        /// blocked list, and Item3 is its NotSubLink flag.
        /// </summary>
        static readonly List<Tuple<string, bool, bool?>> Sites = new List<Tuple<string, bool, bool?>>
        {
            Tuple.Create("bad.com", false, (bool?)null),
            Tuple.Create("bad.co.uk", false, (bool?)null),
            Tuple.Create("example.org", false, (bool?)null),
            Tuple.Create("example.org/docs", true, (bool?)null),
            Tuple.Create("news.net/today", true, (bool?)true),
        };

        /// <summary>
        /// Returns the entries of one list whose address starts with the prefix. For example,
        /// prefix "example.org" with allowed false yields only "example.org", not the allowed
        /// "example.org/docs".
        /// </summary>
        static IEnumerable<WebSiteQueryItem> Query(string prefix, bool allowed)
        {
            return Sites.Where(s => s.Item2 == allowed && s.Item1.StartsWith(prefix))
                .Select(s => new WebSiteQueryItem() { WebSite = s.Item1, NotSubLink = s.Item3 });
        }

        /// <summary>
        /// The more specific allowed "example.org/docs" wins over the blocked "example.org". A
        /// NotSubLink entry does not cover a deeper path, so "/today/sports" falls through to
        /// NotFound with the normalised URL.
        /// </summary>
        [Theory]
        [InlineData("http://www.bad.com", UrlCheckResposeEnum.Blocked, "bad.com")]
        [InlineData("sub.bad.co.uk/a/b?x=1", UrlCheckResposeEnum.Blocked, "bad.co.uk")]
        [InlineData("news.net/today-/-|-/-10.0.0.9", UrlCheckResposeEnum.Allowed, "news.net/today")]
        [InlineData("example.org/docs/intro", UrlCheckResposeEnum.Allowed, "example.org/docs")]
        [InlineData("example.org/shop", UrlCheckResposeEnum.Blocked, "example.org")]
        [InlineData("news.net/today/sports", UrlCheckResposeEnum.NotFound, "news.net/today/sports")]
        [InlineData("https://unknown.net/x", UrlCheckResposeEnum.NotFound, "unknown.net/x")]
        [InlineData("bad.nosuchsuffix", UrlCheckResposeEnum.NotFound, "bad.nosuchsuffix")]
        public void CheckSiteAnswersByTheCoveringEntry(string url, UrlCheckResposeEnum expected, string expectedMatch)
        {
            var result = FilterQuery.CheckSite(url, out string matched, Query);
            Assert.Equal(expected, result);
            Assert.Equal(expectedMatch, matched);
        }
    }
}
