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

            Assert.Equal("example.com", URLUtility.OnlyDomainFromWithSubdomains("www.example.com"));
            Assert.Equal("example.com.tr", URLUtility.OnlyDomainFromWithSubdomains("mail.example.com.tr"));
            Assert.Equal("example.gov.nc.tr", URLUtility.OnlyDomainFromWithSubdomains("example.gov.nc.tr"));
            // Wildcard rule *.ck and its exception !www.ck.
            Assert.Equal("shop.example.ck", URLUtility.OnlyDomainFromWithSubdomains("a.shop.example.ck"));
            Assert.Equal("www.ck", URLUtility.OnlyDomainFromWithSubdomains("a.www.ck"));
            // No rule for the suffix: not a domain.
            Assert.Null(URLUtility.OnlyDomainFromWithSubdomains("example.zz"));
        }
    }
}
