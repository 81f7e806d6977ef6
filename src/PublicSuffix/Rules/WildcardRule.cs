/*
 * Rule holding a '*' label, which the base IsMatch accepts against any host label.
 */
namespace PublicSuffix.Rules
{
    public class WildcardRule : Rule
    {
        public WildcardRule(string name) : base(name)
        {            

        }
    }
}
