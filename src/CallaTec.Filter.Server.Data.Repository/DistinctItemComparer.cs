/*
 * Decides whether string y counts as a duplicate of URL string x, so a call such as Distinct drops
 * entries that fall under an already kept URL. Only x is normalised and parsed; y is used as
 * given. GetHashCode returns 0 for every string, so hash-based callers put every item in one
 * bucket and compare each pair through Equals. A counter is incremented and printed on each
 * comparison that parses.
 */
using System;
using System.Collections.Generic;
using CallaTec.Filter.Utilities;

namespace CallaTec.Filter.Server.Data.Repository {
    public class DistinctItemComparer : IEqualityComparer<string> {
        int i;
        public bool Equals(string x, string y) {

            try {
                string fixedURLx = URLUtility.FixUrl(x);
                Uri xUri = new Uri("http://" + fixedURLx);
                bool isXAnIpAddress = URLUtility.IsIP4(xUri.Host) || URLUtility.IsIP6(xUri.Host);
                string fullURLx = xUri.Host;
                // An IP host has no domain to reduce to, so the whole host is used.
                string onlyDomainURLX = isXAnIpAddress ? fullURLx : URLUtility.OnlyDomainFromWithSubdomains(xUri.Host);
                // For a bare host PathAndQuery is "/", so urlx is just the host. For "a.com/x?q=1"
                // it is "a.com/x?q=1".
                string urlx = xUri.Host + (xUri.PathAndQuery == "/" ? "" : xUri.PathAndQuery);
                string onlyDomainURLY = isXAnIpAddress ? new Uri("http://" + y).Host : URLUtility.OnlyDomainFromWithSubdomains(y); //it needs the schema to work

                if (onlyDomainURLY == onlyDomainURLX) {
                    // If urlx equals the reduced domain, x has no subdomain or path and matches
                    // all of that domain. Otherwise y must start with x's host and path.
                    if (urlx == onlyDomainURLX || y.StartsWith(urlx)) {
                        i++;
                        Console.WriteLine("comp: {0}", i);
                        return true;
                    }
                }
                i++;
                Console.WriteLine("comp: {0}", i);
                return false;
            }
            catch (Exception) {
                // A parse failure counts as different, so an unparsable entry is not dropped as a
                // duplicate.
                return false;
            }
        }

        public int GetHashCode(string obj) {
            return 0;
        }


    }
}
