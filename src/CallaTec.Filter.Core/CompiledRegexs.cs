using System.Text.RegularExpressions;

namespace CallaTec.Filter.Core
{
    static class CompiledRegexs
    {
        /// <summary>
        /// A Content-Type of an HTML page.
        /// </summary>
        public static readonly Regex TextHtmlRegExp = new Regex(@"text/html", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static readonly Regex IPV6RegExp = new Regex(@"^(?:[0-9a-f]{0,4}:){2,7}[0-9a-f]{0,4}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Content-Types of responses read whole to be checked.
        /// </summary>
        public static readonly Regex ReponseContentRegExp = new Regex(@"text/html", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// On facebook.com the page text also comes as script and JSON.
        /// </summary>
        public static readonly Regex FacebookRegExp = new Regex(@"text/html|javascript|json", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
