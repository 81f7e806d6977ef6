using CallaTec.Filter.Server.Data;
using System;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    /// <summary>
    /// Settings of one client, keyed by its table number (MasaNo).
    /// </summary>
    public class ClientSettingSurrogate
    {
        public int MasaNo { get; set; }
        public string ClientName { get; set; }
        public bool SettingsActive { get; set; }
        public bool FilterActive { get; set; }
        public bool ContentFilterActive { get; set; }
        public bool DefaultBlock { get; set; }
        public int NetworkLimit { get; set; }
        public int NetworkLimitTimer { get; set; }
        /// <summary>
        /// Unlike NetworkLimit this upload limit is decimal, so it can hold fractional values; each
        /// limit has its own separate timer field.
        /// </summary>
        public decimal NetworkUploadLimit { get; set; }
        public int NetworkUploadLimitTimer { get; set; }
        public bool SendUsbChanges { get; set; }
        public bool DeclineRemovable { get; set; }
    }
}
