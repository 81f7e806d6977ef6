using CallaTec.Filter.Server.Data;
using System;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    /// <summary>
    /// One website row; Version -1 marks an editable (local) entry, any other version an official
    /// list entry.
    /// </summary>
    public class WebSiteSurrogate
    {
        public long ID { get; set; }
        public string Address { get; set; }
        public long Version { get; set; }
        public bool Allowed { get; set; }
        public bool? NotSubLink { get; set; }
    }
}
