using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CallaTec.Filter.Commons;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Utilities;
using Xunit;

namespace Data.Tests
{
    /// <summary>
    /// The repository's covering rules on in-memory lists, with URLUtility reading a small suffix
    /// list (its first init wins for the whole process).
    /// </summary>
    public class CoveringTests
    {
        /// <summary>
        /// Runs once. URLUtility keeps its first init for the whole process, so other tests see
        /// this three-rule list too.
        /// </summary>
        static CoveringTests()
        {
            URLUtility.init(new MemoryStream(Encoding.UTF8.GetBytes("com\ntr\ncom.tr\n")));
        }

        static WebSiteSurrogate Site(long id, string address, bool allowed = false, long version = -1, bool? notSubLink = null)
        {
            return new WebSiteSurrogate { ID = id, Address = address, Allowed = allowed, Version = version, NotSubLink = notSubLink };
        }

        static long[] Ids(List<WebSiteSurrogate> sites)
        {
            return sites.Select(s => s.ID).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void ParseDomainsGivesEverySuffixOrTheIpHost()
        {
            // www is dropped and every suffix from the public one upward is returned. An IP host
            // comes back whole.
            Assert.Equal(new[] { "com.tr", "b.com.tr", "a.b.com.tr" }, WebSiteRepository.ParseDomains("http://www.a.b.com.tr/x"));
            Assert.Equal(new[] { "10.0.0.5" }, WebSiteRepository.ParseDomains("http://10.0.0.5/path"));
        }

        [Fact]
        public void SitesCoveringAnAddress()
        {
            var sites = new List<WebSiteSurrogate>
            {
                Site(1, "b.com.tr"),
                Site(2, "a.b.com.tr/page", notSubLink: true),
                Site(3, "b.com.tr", version: 7),
                Site(4, "b.com.tr", allowed: true),
                Site(5, "c.com.tr"),
                Site(6, "a.b.com.tr/other"),
                Site(7, "10.0.0.5"),
            };
            var editable = WebSiteEnum.ALLOWED_BLOCKED | WebSiteEnum.EDITABLE;

            // The domain covers its sub-pages; a NotSubLink entry covers only itself.
            Assert.Equal(new long[] { 1, 4 }, Ids(WebSiteRepository.BeniKapsayanWebSiteleri("a.b.com.tr/page/sub", editable, sites)));
            // For the exact address, the NotSubLink row 2 matches as well.
            Assert.Equal(new long[] { 1, 2, 4 }, Ids(WebSiteRepository.BeniKapsayanWebSiteleri("a.b.com.tr/page", editable, sites)));
            // The type flags: blocked only, and official rows with TIB_NONTIB.
            Assert.Equal(new long[] { 1 }, Ids(WebSiteRepository.BeniKapsayanWebSiteleri("b.com.tr", WebSiteEnum.BLOCKED | WebSiteEnum.EDITABLE, sites)));
            Assert.Equal(new long[] { 1, 3 }, Ids(WebSiteRepository.BeniKapsayanWebSiteleri("b.com.tr", WebSiteEnum.BLOCKED | WebSiteEnum.TIB_NONTIB, sites)));
            // An IP entry covers the paths of that host.
            Assert.Equal(new long[] { 7 }, Ids(WebSiteRepository.BeniKapsayanWebSiteleri("10.0.0.5/login", WebSiteEnum.ALL, sites)));
            // An address with no known suffix gives the one empty placeholder.
            var unknown = WebSiteRepository.BeniKapsayanWebSiteleri("host.zz", WebSiteEnum.ALL, sites);
            Assert.Single(unknown);
            Assert.Null(unknown[0].Address);
        }

        [Fact]
        public void SitesAnAddressCovers()
        {
            var updates = new List<FilterUpdateWebSite>
            {
                new FilterUpdateWebSite { ID = 1, WebAdres = "a.b.com.tr/page" },
                new FilterUpdateWebSite { ID = 2, WebAdres = "b.com.tr/x" },
                new FilterUpdateWebSite { ID = 3, WebAdres = "c.com.tr" },
                new FilterUpdateWebSite { ID = 4, WebAdres = "xb.com.tr" },
            };
            bool valid;
            // www is ignored. Row 4 does not match: xb.com.tr only ends with the same letters, not
            // with the domain's labels.
            Assert.Equal(new long[] { 1, 2 }, Ids(WebSiteRepository.KapsadigimWebSiteleri("www.b.com.tr", WebSiteEnum.ALL, out valid, updates)));
            Assert.True(valid);
            Assert.Equal(new long[] { 1 }, Ids(WebSiteRepository.KapsadigimWebSiteleri("a.b.com.tr", WebSiteEnum.ALL, out valid, updates)));
            // With an unknown suffix, valid is false.
            WebSiteRepository.KapsadigimWebSiteleri("host.zz", WebSiteEnum.ALL, out valid, updates);
            Assert.False(valid);
        }
    }
}
