using CallaTec.Filter.Resources;
using CallaTec.Filter.Utilities;
using Xunit;

namespace CallaTec.Filter.Resources.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void TldNamesInitialiseUrlUtility()
        {
            // As FilterServerCore.init does it.
            URLUtility.init(new System.IO.MemoryStream(Resource.tld_names));

            Assert.Equal("bbc.co.uk", URLUtility.OnlyDomainFromWithSubdomains("news.bbc.co.uk"));
            Assert.Equal("example.de", URLUtility.OnlyDomainFromWithSubdomains("www.example.de"));
            // Longer rules under it (*.compute.amazonaws.com) do not take a shorter host.
            Assert.Equal("amazonaws.com", URLUtility.OnlyDomainFromWithSubdomains("amazonaws.com"));
            // Wildcard rule *.ck and its exception !www.ck.
            Assert.Equal("shop.example.ck", URLUtility.OnlyDomainFromWithSubdomains("a.shop.example.ck"));
            Assert.Equal("www.ck", URLUtility.OnlyDomainFromWithSubdomains("a.www.ck"));
            // No rule for the suffix: not a domain.
            Assert.Null(URLUtility.OnlyDomainFromWithSubdomains("example.zz"));
        }
    }
}
