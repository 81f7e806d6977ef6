/*
 * Single settings entity from the GeneralSettings set. It mixes server options, IP log export
 * options and client defaults. The model is mapped by name, so each property's spelling and casing
 * must stay as declared here.
 */
namespace CallaTec.Filter.Server.Data
{
    using System;
    
    public class GeneralSetting
    {
        public int id { get; set; }
        public int port { get; set; }
        public int clientcount { get; set; }
        public string clientpassword { get; set; }
        public bool aktif { get; set; }
        public bool contentfilter { get; set; }
        public bool notifications { get; set; }
        public bool contentfilterblock { get; set; }
        /// <summary>
        /// This and the other Nullable fields may come back null, so readers must handle a missing
        /// value before using it.
        /// </summary>
        public Nullable<System.TimeSpan> iplogexporttime { get; set; }
        public string iplogexportpath { get; set; }
        public bool iplogautoexportenabled { get; set; }
        public Nullable<System.DateTime> iploglastexportdate { get; set; }
        public Nullable<System.DateTime> uptodate { get; set; }
        public string updateversion { get; set; }
        public string blockedpagecontent { get; set; }
        public int callatecfilterupdateversion { get; set; }
        /// <summary>
        /// Raw bytes stored as-is; nothing in these classes interprets them.
        /// </summary>
        public byte[] ccsession { get; set; }
        public int networkLimit { get; set; }
        public int networkLimitTimer { get; set; }
        public int networkUploadLimitTimer { get; set; }
        public bool dontAskPassword { get; set; }
        /// <summary>
        /// This is a decimal, unlike the int limit and timer fields beside it.
        /// </summary>
        public decimal networkuploadlimit { get; set; }
        public bool sendusbchanges { get; set; }
        public bool declineremoveable { get; set; }
        public int bandwidth { get; set; }
        public bool recommendSitePlaySound { get; set; }
        public bool snaptoClientNumber { get; set; }
        public int processVersion { get; set; }
        public string dns { get; set; }
        public int defaultProcessBehavior { get; set; }
    }
}
