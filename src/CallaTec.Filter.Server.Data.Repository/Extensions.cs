using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace CallaTec.Filter.Server.Data.Repository
{
    /// <summary>
    /// String and list helpers used by the filter.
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

        /// <summary>
        /// One page of the list: page is zero-based, and totalCount receives the size of the whole
        /// source, so a caller can tell whether more pages follow.
        /// </summary>
        public static IEnumerable<T> ToPaged<T>(this IEnumerable<T> source, int pageSize, int page, out int totalCount)
        {
            totalCount = source.Count();
            return source.Skip(page * pageSize).Take(pageSize);
        }
    }
}
