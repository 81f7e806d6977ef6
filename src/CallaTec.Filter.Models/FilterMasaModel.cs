/*
 * Holds the live state of one client, including its number, connection, site counters, version,
 * network flags, settings, socket Guid and ping/pong times, for binding through
 * INotifyPropertyChanged. Most setters raise PropertyChanged on every assignment, but
 * NetworkStopped and ClientVersion raise it only when the value really changes. Changes inside the
 * attached ClientSettingModel come back out as a single "SettingChanged" notification. Received
 * and sent byte counts are not stored here; AddReceivedData passes them straight on to
 * DataReceived subscribers.
 */
using System;
using System.ComponentModel;

namespace CallaTec.Filter.Models
{
    public class FilterMasaModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Carries the two counts given to AddReceivedData, in the same order.
        /// </summary>
        public event Action<int, int> DataReceived;

        private int _MasaNo;
        private bool _Connected;
        private bool _Active;
        private bool _BlockWord;
        private string _ClientName;
        private int _SiteCheckedCount;
        private int _SiteBlockedCount;
        private int _SiteAllowedCount;
        private bool _NetworkLimitState;
        private ClientSettingModel _ClientSetting;
        private string _ClientVersion;
        private bool _NetworkStopped;

        /// <summary>
        /// İstemcinin hizmetçiye bağlanma ile oluşan soket'e atanan Guid referansı.
        /// Null olduğunda istemci bağlantısızdır.
        /// </summary>
        public Guid? SocketGuid { get; set; }

        public bool NetworkLimitState
        {
            get { return _NetworkLimitState; }
            set { _NetworkLimitState = value; OnPropertyChanged("NetworkLimitState"); }
        }

        public bool NetworkStopped
        {
            get { return _NetworkStopped; }
            set 
            {
                // Assigning the state it already has raises nothing, so repeated updates with the
                // same value do not wake listeners.
                if(_NetworkStopped != value)
                {
                    _NetworkStopped = value;
                    OnPropertyChanged("NetworkStopped");
                } 
            }
        }

        public int MasaNo
        {
            get { return _MasaNo; }
            set { _MasaNo = value; OnPropertyChanged("MasaNo"); }
        }

        public bool Connected
        {
            get { return _Connected; }
            set { _Connected = value; OnPropertyChanged("Connected"); }
        }

        public string ClientName
        {
            get { return _ClientName; }
            set { _ClientName = value; OnPropertyChanged("ClientName"); }
        }

        public int SiteCheckedCount 
        {
            get { return _SiteCheckedCount; }
            set { _SiteCheckedCount = value; OnPropertyChanged("SiteCheckedCount"); }
        }

        public int SiteBlockedCount
        {
            get { return _SiteBlockedCount; }
            set { _SiteBlockedCount = value; OnPropertyChanged("SiteBlockedCount"); }
        }

        public int SiteAllowedCount
        {
            get { return _SiteAllowedCount; }
            set { _SiteAllowedCount = value; OnPropertyChanged("SiteAllowedCount"); }
        }

        public string ClientVersion
        {
            get { return _ClientVersion; }
            set
            {
                // Strings compare by value here, so an equal version string raises no
                // notification.
                if (_ClientVersion != value)
                {
                    _ClientVersion = value;
                    OnPropertyChanged("ClientVersion");
                }
            }
        }

        public ClientSettingModel ClientSetting
        {
            get { return _ClientSetting; }
            set 
            {
                // Detaching from the old instance first stops a replaced settings object from
                // still raising SettingChanged on this model. Reassigning the same instance
                // detaches and then reattaches, so the handler stays attached once. Assigning null
                // only detaches.
                if (_ClientSetting != null)
                    _ClientSetting.PropertyChanged -= _ClientSetting_PropertyChanged;

                _ClientSetting = value;
                if (_ClientSetting != null)
                    _ClientSetting.PropertyChanged += _ClientSetting_PropertyChanged;
                OnPropertyChanged("ClientSetting");
            }
        }

        /// <summary>
        /// Every property change inside the settings collapses into one notification that does not
        /// say which setting changed. Setting NetworkLimit, for example, raises NetworkLimit and
        /// NetworkLimitLabel there, so this fires twice.
        /// </summary>
        void _ClientSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("SettingChanged");
        }

        /// <summary>
        /// İstemcilere ping gönderilmesine geçilen zamanı tutar
        /// </summary>
        public DateTime? PingTime { get; set; }

        /// <summary>
        /// İstemcilerden pong alınmasına geçilen zamanı tutar
        /// </summary>
        public DateTime? PongTime { get; set; }

        public void AddReceivedData(int len, int sendLen)
        {
            // With no subscribers the counts are dropped.
            if (DataReceived != null)
                DataReceived(len, sendLen);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void WarnGeneralSettingChanged()
        {
            // "GeneralSettings" names no property of this class; it only serves as a signal that
            // listeners match by name.
            OnPropertyChanged("GeneralSettings");
        }
    }
}
