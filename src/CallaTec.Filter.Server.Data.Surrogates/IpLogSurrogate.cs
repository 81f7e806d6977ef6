using CallaTec.Filter.Server.Data;
using System;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    /// <summary>
    /// One IP session of a day; NewAdded is kept in memory only and never stored.
    /// </summary>
    public class IpLogSurrogate
    {
        public int ID { get; set; }
        public DateTime Date { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string MachineName { get; set; }
        public bool NewAdded { get; set; }
    }
}
