/*
 * One row of the ipLogs set. The tarih timestamp is required, but the start and end times may be
 * null.
 */
namespace CallaTec.Filter.Server.Data
{
    using System;
    
    public class ipLog
    {
        public int id { get; set; }
        public System.DateTime tarih { get; set; }
        public string ip { get; set; }
        public string mac { get; set; }
        /// <summary>
        /// Both bounds are nullable, so an entry can exist with an open or unknown interval.
        /// </summary>
        public Nullable<System.DateTime> starttime { get; set; }
        public Nullable<System.DateTime> endtime { get; set; }
        public string machinename { get; set; }
    }
}
