/*
 * One row of the WorkStatus set: a date, an hour and a flag.
 */
namespace CallaTec.Filter.Server.Data
{
    using System;
    
    public class WorkStatu
    {
        public int id { get; set; }
        public System.DateTime date { get; set; }
        public int hour { get; set; }
        public bool serverdeactive { get; set; }
    }
}
