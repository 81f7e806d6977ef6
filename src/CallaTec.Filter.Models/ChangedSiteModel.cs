/*
 * Carries one site's name with flags saying whether it was deleted or blocked.
 */
namespace CallaTec.Filter.Models
{
    public class ChangedSiteModel
    {
        public string Site { get; set; }
        public bool Deleted { get; set; }
        public bool Blocked { get; set; }
    }
}
