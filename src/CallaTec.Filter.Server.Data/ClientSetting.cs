/*
 * Per-client settings row from the ClientSettings set. Its network, upload, USB and removable
 * fields match same-named fields on GeneralSetting, which are not tied to any client.
 */
namespace CallaTec.Filter.Server.Data
{
    public class ClientSetting
    {
        public int id { get; set; }
        public int clientid { get; set; }
        public string clientname { get; set; }
        public bool settingsactive { get; set; }
        public bool filteractive { get; set; }
        public bool contentfilteractive { get; set; }
        public bool defaultblock { get; set; }
        public int networklimit { get; set; }
        public int networklimittimer { get; set; }
        public decimal networkuploadlimit { get; set; }
        public int networkuploadtimer { get; set; }
        public bool sendusbchanges { get; set; }
        public bool declineremoveable { get; set; }
    }
}
