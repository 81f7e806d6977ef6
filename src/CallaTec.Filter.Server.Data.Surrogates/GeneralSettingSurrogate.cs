/*
 * Holds server-wide settings as plain mutable properties with two separate notification paths.
 * Only ConnectedCount raises PropertyChanged when set, so a binding to any other property will not
 * refresh when it changes. Saved fires only when a caller invokes RaiseSaved, so code that
 * persists these values must call it afterwards for subscribers to hear about it.
 */
using CallaTec.Filter.Server.Data;
using System;
using System.ComponentModel;

namespace CallaTec.Filter.Server.Data.Surrogates
{
    public class GeneralSettingSurrogate : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only through RaiseSaved; no setter here triggers it.
        /// </summary>
        public event EventHandler Saved;

        /// <summary>
        /// Backing field for ConnectedCount, the one property that raises a change notification.
        /// </summary>
        private int _ConnectedCount;

        public int Port { get; set; }
        public int ID { get; set; }
        public bool ContentFilterActive { get; set; }
        public int ClientCount { get; set; }
        public string ClientPassword { get; set; }
        public bool Active { get; set; }
        public bool Notification { get; set; }

        // IP log auto export
        public bool IPLogAutoExportEnabled { get; set; }
        /// <summary>
        /// Nullable, so an unset export time or last-export date stays distinct from midnight or a
        /// default date.
        /// </summary>
        public TimeSpan? IPLogExportTime { get; set; }
        public string IPLogExportPath { get; set; }
        public DateTime? IPLogLastExportDate { get; set; }

        public bool DontAskPassword { get; set; }
        public void RaiseSaved()
        {
            // The null check avoids a NullReferenceException when no handler is attached.
            if (Saved != null)
            {
                Saved(this, EventArgs.Empty);
            }
        }

        public bool ContentFilterBlock { get; set; }
        public int ConnectedCount
        {
            get
            {
                return _ConnectedCount;
            }
            set
            {
                _ConnectedCount = value;
                // Notifies even when the new value equals the old one, because there is no
                // equality check first.
                OnPropertyChanged(nameof(ConnectedCount));
            }
        }

        private void OnPropertyChanged(string p)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(p));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime? UpToDate { get; set; }

        public string LastVersion { get; set; }

        public string BlockedPageContent { get; set; }

        public int CallaTecFilterUpdateVersion { get; set; }

        public int NetworkLimit { get; set; }

        public int NetworkLimitTimer { get; set; }

        /// <summary>
        /// As an auto-property, the getter returns the stored array itself, so a caller that edits
        /// its contents changes this setting too.
        /// </summary>
        public byte[] Session { get; set; }

        public decimal NetworkUploadLimit { get; set; }

        public int NetworkUploadLimitTimer { get; set; }

        public bool SendUsbChanges { get; set; }

        public bool DeclineRemovable { get; set; }

        public int BandWith { get; set; }

        public bool RecommendedSitePlaySound { get; set; }

        public bool SnapToClientNumber { get; set; }

        public int ProcessVersion { get; set; }
        public string DNS { get; set; }
        public int DefaultProcessBehavior { get; set; }
    }
}
