/*
 * One row of the WebSites set. The nullable notsublink field can hold true, false or nothing,
 * unlike allowed.
 */
namespace CallaTec.Filter.Server.Data
{
    using System;
    
    public class WebSite
    {
        public long id { get; set; }
        public string webaddress { get; set; }
        public long version { get; set; }
        public bool allowed { get; set; }
        public Nullable<bool> notsublink { get; set; }
    }
}
