using CallaTec.Filter.Server.Data;
using System;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    /// <summary>
    /// Whether the server was deactivated in one hour of one day.
    /// </summary>
    public class WorkStatusSurrogate
    {
        public int ID { get; set; }
        public DateTime Date { get; set; }
        public int Hour { get; set; }
        public bool ServerDeActive { get; set; }
    }
}
