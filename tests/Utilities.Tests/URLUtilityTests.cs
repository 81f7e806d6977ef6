using System.IO;
using System.Text;
using Xunit;

namespace CallaTec.Filter.Utilities.Tests
{
    public class URLUtilityTests
    {
        static Stream Rules(params string[] lines)
        {
            // One rule per line, joined with "\n" and with no trailing newline.
            return new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        }

        [Fact]
        public void FixUrlNormalisesAddresses()
        {
            Assert.Equal("a.com/b", URLUtility.FixUrl("https://www.a.com/b/"));
            // A numbered www prefix is taken off as well.
            Assert.Equal("a.com", URLUtility.FixUrl("www2.a.com"));
            // Blank input gives an empty string but an invalid host gives null, so callers must
            // tell the two apart.
            Assert.Equal("", URLUtility.FixUrl(" "));
            Assert.Null(URLUtility.FixUrl("http://a b"));
            // Only the leading scheme and www are taken off.
            Assert.Equal("a.com/?u=https://www.b.com", URLUtility.FixUrl("https://a.com/?u=https://www.b.com"));
            Assert.Equal("kawww.com", URLUtility.FixUrl("www.kawww.com"));
        }

        [Fact]
        public void IsInChecksTheAllowAndBlockLists()
        {
            // These parsers are set through static calls, so they are shared by everything in the
            // process that uses URLUtility.
            URLUtility.initAllowParser(Rules("gov.tr", "edu.tr"));
            URLUtility.initBlockParser(Rules("xxx"));
            string tld;
            // The part from the marker on is ignored, and the matched rule comes back in tld.
            Assert.True(URLUtility.IsIn("www.meb.gov.tr/duyuru-/-|-/-extra", true, out tld));
            Assert.Equal("gov.tr", tld);
            // "com.tr" is on neither rule, so it is not allowed.
            Assert.False(URLUtility.IsIn("example.com.tr", true, out tld));
            Assert.True(URLUtility.IsIn("site.xxx/page", false, out tld));
            Assert.False(URLUtility.IsIn("meb.gov.tr", false, out tld));
            // With the marker at the start there is no host before it, so nothing matches.
            Assert.False(URLUtility.IsIn("-/-|-/-meb.gov.tr", true, out tld));
        }

        [Fact]
        public void IpAddressesAreRecognisedAsHosts()
        {
            Assert.True(URLUtility.IsIP4("10.0.0.1"));
            // A dotted quad followed by further labels is a host name, not an address.
            Assert.False(URLUtility.IsIP4("1.2.3.4.example.com"));
            Assert.True(URLUtility.IsIP6("::1"));
        }
    }
}
