/*
 * One row of the processes set, with an integer behavior code.
 */
namespace CallaTec.Filter.Server.Data
{
    public class process
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool blocked { get; set; }
        public int behavior { get; set; }
    }
}
