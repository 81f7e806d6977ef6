using PublicSuffix;
using Xunit;

namespace CallaTec.Filter.Tests
{
    public class PublicSuffixTests
    {
        static Parser NewParser()
        {
            // The comment line and the blank line must be skipped; com.tr sits beside both com and
            // tr.
            var lines = new[] { "// comment", "", "com", "tr", "com.tr" };
            var rules = new RulesList().FromFile(() => new System.IO.MemoryStream(
                System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines))));
            return new Parser(rules);
        }

        [Fact]
        public void NormalRuleTakesTheLongestSuffix()
        {
            // com.tr beats com and tr as the longest matching rule, so example is the main domain
            // and www the subdomain.
            var domain = NewParser().Parse("http://www.example.com.tr/page");
            Assert.True(domain.IsValid);
            Assert.Equal("com.tr", domain.TLD);
            Assert.Equal("example", domain.MainDomain);
            Assert.Equal("www", domain.SubDomain);
            Assert.Equal("example.com.tr", domain.RegisteredDomain);
        }
    }
}
