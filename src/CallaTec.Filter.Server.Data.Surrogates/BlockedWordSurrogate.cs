using CallaTec.Filter.Server.Data;
using System;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    /// <summary>
    /// One entry of the blocked-word list.
    /// </summary>
    public class BlockedWordSurrogate
    {
        public int ID { get; set; }
        public string Word { get; set; }
        public bool MatchWholeWord { get; set; }
    }
}
