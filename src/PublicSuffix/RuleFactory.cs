/*
 * Turns one suffix-list line into a rule by its first character: '!' gives an exception rule, '*'
 * a wildcard rule, and anything else a normal rule.
 */
using PublicSuffix.Rules;

namespace PublicSuffix
{
    public class RuleFactory
    {
        public static Rule Get(string line)
        {
            // An empty line throws here; RulesList drops empty lines first.
            switch (line[0])
            {
                case '!':
                    return new ExceptionRule(line);
                case '*':
                    return new WildcardRule(line);
                default:
                    return new NormalRule(line);
            }
        }
    }
}
