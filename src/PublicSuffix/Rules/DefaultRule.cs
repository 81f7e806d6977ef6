/*
 * Fallback when no listed rule matches: it treats the last label alone as the suffix and marks the
 * result invalid.
 */
namespace PublicSuffix.Rules
{
    public class DefaultRule : Rule
    {
        public DefaultRule()
            : base("*")
        {
        }

        public override Domain Parse(string url)
        {
            var domain = base.Parse(url);
            domain.IsValid = false;
            return domain;
        }
    }
}
