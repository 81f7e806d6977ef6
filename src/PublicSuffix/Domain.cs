namespace PublicSuffix
{
    public class Domain
    {
        public Domain()
        {
            // A matched rule gives a valid domain; only DefaultRule sets this false.
            IsValid = true;
        }

        public string TLD { get; set; }
        public string MainDomain { get; set; }
        public string SubDomain { get; set; }
        public bool IsValid { get; set; }

        public string RegisteredDomain
        {
            get { return MainDomain + "." + TLD; }
        }
    }
}
