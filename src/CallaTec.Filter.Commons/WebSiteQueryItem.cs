/*
 * A plain, non-serializable pair of a website and a three-state sub-link flag.
 */
namespace CallaTec.Filter.Commons
{
    public class WebSiteQueryItem
    {
        public string WebSite { get; set; }
        public bool? NotSubLink { get; set; }
    }
}
