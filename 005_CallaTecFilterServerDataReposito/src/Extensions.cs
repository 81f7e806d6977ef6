using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace CallaTec.Filter.Server.Data.Repository
{
    /// <summary>
    /// String helpers used by the filter.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The argument is read as a regular expression, not literal text, so characters like '.'
        /// or '(' act as pattern syntax and an invalid pattern throws ArgumentException.
        /// </summary>
        public static bool Cont(this string source, string destination)
        {
            return Regex.IsMatch(source, destination);
        }
    }
}
