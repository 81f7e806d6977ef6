/*
 * Handles '!' rules, where the named leftmost label becomes the main domain instead of part of the
 * suffix.
 */
using System.Linq;

namespace PublicSuffix.Rules
{
    public class ExceptionRule : Rule
    {
        public ExceptionRule(string name) : base(name)
        {
            // Parts is rebuilt without the '!', but Value keeps it.
            Name = Name.Substring(1);
            Parts = Name.Split('.').Reverse().ToArray();
        }

        public override Domain Parse(string url)
        {
            var host = Canonicalize(url);
            return new Domain
            {
                TLD = string.Join(".", Parts.Reverse().Skip(1).ToArray()),
                MainDomain = Parts.Last(),
                SubDomain = string.Join(".",host.Skip(Length).Reverse().ToArray())
            };
        }
    }
}
