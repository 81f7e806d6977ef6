using CallaTec.Filter.Server.Data;
using System;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    /// <summary>
    /// One top-level domain rule, allowed or blocked.
    /// </summary>
    public class TLDRuleSurrogate
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool Allowed { get; set; }
    }
}
