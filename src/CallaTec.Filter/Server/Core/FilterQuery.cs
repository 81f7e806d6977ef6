using CallaTec.Filter.Commons;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallaTec.Filter.Server.Core
{
    /// <summary>
    /// Says whether a URL is on the allowed list, on the blocked list or on neither. The
    /// candidates come from the callback (address prefix, allowed list or not); the covering
    /// rules are WebSiteRepository's. An allowed entry wins over a blocked one.
    /// </summary>
    public static class FilterQuery
    {
        public static UrlCheckResposeEnum CheckSite(string url, out string matched, Func<string, bool, IEnumerable<WebSiteQueryItem>> QueryFunction)
        {
            // The engine appends "-/-|-/-" and the remote IP to the URL.
            url = (url ?? "").Split(new string[] { "-/-|-/-" }, StringSplitOptions.None)[0];
            var fixedUrl = URLUtility.FixUrl(url);
            matched = string.IsNullOrEmpty(fixedUrl) ? url : fixedUrl;
            if (string.IsNullOrEmpty(fixedUrl))
                return UrlCheckResposeEnum.NotFound;

            var domains = WebSiteRepository.ParseDomains("http://" + fixedUrl);
            foreach (var allowed in new[] { true, false })
            {
                var candidates = domains.SelectMany(d => QueryFunction(d, allowed))
                    .Select(c => new WebSiteSurrogate() { Address = c.WebSite, NotSubLink = c.NotSubLink, Allowed = allowed })
                    .ToList();
                // An address with no known domain gives one empty placeholder: it covers nothing here.
                var covering = WebSiteRepository.BeniKapsayanWebSiteleri(fixedUrl, WebSiteEnum.ALL, candidates).FirstOrDefault(c => c.Address != null);
                if (covering != null)
                {
                    matched = covering.Address;
                    return allowed ? UrlCheckResposeEnum.Allowed : UrlCheckResposeEnum.Blocked;
                }
            }
            return UrlCheckResposeEnum.NotFound;
        }
    }
}
