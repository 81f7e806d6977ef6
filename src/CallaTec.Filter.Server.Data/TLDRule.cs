/*
 * One row of the TLDRules set: a name and an allowed flag.
 */
namespace CallaTec.Filter.Server.Data
{
    public class TLDRule
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool allowed { get; set; }
    }
}
