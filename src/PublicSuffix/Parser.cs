/*
 * Splits a URL's host into labels from the top level down, decoding punycode labels, then picks
 * the rule that parses it. A matching exception rule wins; otherwise the matching rule with the
 * most labels wins; otherwise a fallback rule is used.
 */
using System;
using System.Linq;
using PublicSuffix.Rules;
using System.Globalization;

namespace PublicSuffix
{
    public class Parser
    {
        Rule[] Rules {get;set;}

        public Parser(Rule[] rules)
        {
            Rules = rules;
        }
        
        public string[] Canonicalize(string url)
        {
            var uri = new Uri(url);

            return uri.DnsSafeHost.Split('.').Reverse().Select(u => decode(u)).ToArray();
        }

        private static string decode(string ascii)
        {
            string unicode = ascii;
            var idn = new IdnMapping();

            // A label that IdnMapping rejects stays in its ASCII form.
            try
            {
                unicode = idn.GetUnicode(ascii);
            }
            catch (Exception)
            {
            }

            return unicode;
        }
        
        public Domain Parse(string url)
        {
            var host = Canonicalize(url);

            var matchedRules = Rules.Where(r => r.Parts[0] == host[0] && r.IsMatch(url, host))
                                    .ToList();

            var exceptionRule = matchedRules.FirstOrDefault(r => r is ExceptionRule);
            
            if (exceptionRule == null)
            {
                var matchedRule = matchedRules.OrderByDescending(r => r.Length).FirstOrDefault();
                exceptionRule = matchedRule ?? new DefaultRule();
            }

            return exceptionRule.Parse(url);
        }
    }
}
