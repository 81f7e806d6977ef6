/*
 * Strips sdch entries from a comma-separated header value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace CallaTec.Filter.Core
{
    internal static class HeaderUtility
    {
        internal static string AcceptAvoidSDCH(string headervalue)
        {
            if (string.IsNullOrWhiteSpace(headervalue)) return headervalue;
            var pAcceptHeader = headervalue.Split(',');
            List<string> list = new List<string>();
            foreach (var item in pAcceptHeader)
            {
                // Items are compared trimmed and lowercased but kept as written, so "gzip, SDCH,
                // br" gives "gzip, br"; null or blank input comes back unchanged.
                if (item.Trim().ToLower() != "sdch")
                {
                    list.Add(item);
                }
            }
            return string.Join(",", list.ToArray());
        }
    }
}
