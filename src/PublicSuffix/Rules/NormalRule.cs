/*
 * Plain suffix rule that uses the base matching and parsing unchanged.
 */
namespace PublicSuffix.Rules
{
    public class NormalRule : Rule
    {
        public NormalRule(string name) : base(name)
        {            

        }
    }
}
