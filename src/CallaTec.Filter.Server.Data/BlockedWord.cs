/*
 * Plain entity for one row of the BlockedWords set in CCTibContext.
 */
namespace CallaTec.Filter.Server.Data
{
    public class BlockedWord
    {
        public int id { get; set; }
        public string word { get; set; }
        public bool matchwholeword { get; set; }
    }
}
