using System;
using System.ComponentModel;

namespace CallaTec.Filter.Models
{
    /// <summary>
    /// Settings pushed to stations. Every setter raises PropertyChanged even when the value is
    /// unchanged.
    /// </summary>
    public class ClientSettingModel : INotifyPropertyChanged
    {
        bool _SettingsActive;
        bool _FilterActive;
        bool _ContentFilterActive;
        int _NetworkLimit;
        int _NetworkLimitTimer;
        decimal _NetworkUploadLimit;
        int _NetworkUploadLimitTimer;
        bool _DefaultBlock;

        bool _SendUsbChanges;
        private bool _DeclineRemovable;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Çıkartılabilir ortamlar için USB alarmı gönderir
        /// </summary>
        public bool SendUsbChanges
        {
            get { return _SendUsbChanges; }
            set { _SendUsbChanges = value; OnPropertyChanged("SendUsbChanges"); }
        }

        /// <summary>
        /// Korumalı mod aktif değilse bile, çıkartılabilir sürücülerin bağlanmasını engeller
        /// </summary>
        public bool DeclineRemovable
        {
            get { return _DeclineRemovable; }
            set { _DeclineRemovable = value; OnPropertyChanged("DeclineRemovable"); }
        }

        /// <summary>
        /// İstemciler üzerinde Korumalı Mod Yönetimini engeller
        /// </summary>
        public bool SettingsActive
        {
            get { return _SettingsActive; }
            set { _SettingsActive = value; OnPropertyChanged("SettingsActive"); }
        }

        /// <summary>
        /// İstemcilerin Korumalı Mod'da çalışması için gerekli durum ve parametreleri belirtir
        /// </summary>
        public bool FilterActive
        {
            get { return _FilterActive; }
            set { _FilterActive = value; OnPropertyChanged("FilterActive"); }
        }

        /// <summary>
        /// İstemciler üzerinde içerik filtreleme özelliğini etkinleştirir
        /// </summary>
        public bool ContentFilterActive 
        {
            get { return _ContentFilterActive; }
            set { _ContentFilterActive = value; OnPropertyChanged("ContentFilterActive"); }
        }

        /// <summary>
        /// İstemciler üzerinde varsayılan olarak tüm İnternet hareketlerini durdurur
        /// </summary>
        public bool DefaultBlock
        {
            get { return _DefaultBlock; }
            set { _DefaultBlock = value; OnPropertyChanged("DefaultBlock"); }
        }


        /// <summary>
        /// Sınırlama ağ hızını niteler, "Mbps" birimindedir
        /// </summary>
        public int NetworkLimit 
        {
            get { return _NetworkLimit; }
            set 
            {
                _NetworkLimit = value;
                OnPropertyChanged("NetworkLimit");
                // NetworkLimitLabel is derived from this value, so its listeners are told as well.
                OnPropertyChanged("NetworkLimitLabel");
            }
        }

        /// <summary>
        /// İstemciler üzerinde uygulanan ağ indirme hız sınırlamasının kaç saniyede bir defa, istemciden sunucuya talep ile periyodik olarak tekrarlanacağını belirtir.
        /// Atanan sayı 0 'dan büyük ise, bu sayı neticesinde istemci hemen indirme yaptığı taktirde engellenmeyecek ve belirtilen süre sonunda hız sınırlaması etkin 
        /// hale gelecektir. Eğer "0" atanmış ve hız sınırlaması pozitif bir değere sahip ise, hız sınırlaması her daim etkin durumda olacaktır.
        /// </summary>
        public int NetworkLimitTimer
        {
            get { return _NetworkLimitTimer; }
            set 
            {
                _NetworkLimitTimer = value;
                OnPropertyChanged("NetworkLimitTimer");
                // NetworkLimitLabel embeds the timer label, so a timer change must refresh it.
                // NetworkLimitTimerLabel itself is never announced; bind to the combined label
                // instead.
                OnPropertyChanged("NetworkLimitLabel");
            }
        }

        /// <summary>
        /// İstemciler üzerinde uygulanan ağ gönderme hız sınırlamasının kaç Mbps olacağını belirtir
        /// </summary>
        public decimal NetworkUploadLimit
        {
            get { return _NetworkUploadLimit; }
            set 
            {
                _NetworkUploadLimit = value;
                OnPropertyChanged("NetworkUploadLimit");
                OnPropertyChanged("NetworkUploadLimitLabel");
            }
        }

        /// <summary>
        /// İstemciler üzerinde uygulanan ağ gönderme hız sınırlamasının kaç saniyede bir defa, istemciden sunucuya talep ile periyodik olarak tekrarlanacağını belirtir.
        /// Atanan sayı 0 'dan büyük ise, bu sayı neticesinde istemci hemen gönderme yaptığı taktirde engellenmeyecek ve belirtilen süre sonunda hız sınırlaması etkin 
        /// hale gelecektir. Eğer "0" atanmış ve hız sınırlaması pozitif bir değere sahip ise, hız sınırlaması her daim etkin durumda olacaktır.
        /// </summary>
        public int NetworkUploadLimitTimer
        {
            get { return _NetworkUploadLimitTimer; }
            set 
            {
                _NetworkUploadLimitTimer = value;
                OnPropertyChanged("NetworkUploadLimitTimer");
                // Same pairing as the download timer: NetworkUploadLimitLabel includes the upload
                // timer label.
                OnPropertyChanged("NetworkUploadLimitLabel");
            }
        }

        /// <summary>
        /// A zero limit reads "(Devre Dışı)". Otherwise the kb/s figure is the Mbps value times
        /// 128. With 8 Mbps and timer 0 the result is "8 Mbps (1024 kb/s) Sürekli etkin".
        /// </summary>
        public string NetworkLimitLabel
        {
            get
            {
                string res = "";
                if (NetworkLimit == 0)
                {
                    res = "(Devre Dışı)";
                }
                else
                {
                    // Argument order differs from placeholder order: {2} is the limit, {0} the
                    // kb/s figure and {1} the timer label.
                    res = String.Format("{2} Mbps ({0} kb/s) {1}", 128 * NetworkLimit, NetworkLimitTimerLabel, NetworkLimit);
                }
                return res;
            }
        }

        public string NetworkUploadLimitLabel
        {
            get
            {
                string res = "";
                if (NetworkUploadLimit == 0)
                {
                    res = "(Devre Dışı)";
                }
                else
                {
                    // Mbps is shown with one decimal and kb/s with none, using the current
                    // culture's separator. With 1.5 Mbps and timer 30 the result is "1.5 Mbps (192
                    // kb/s) 30 sn. sonra etkin".
                    res = String.Format("{2:0.0} Mbps ({0:0} kb/s) {1}", 128 * NetworkUploadLimit, NetworkUploadLimitTimerLabel, NetworkUploadLimit);
                }
                return res;
            }
        }

        /// <summary>
        /// Empty unless the download limit is positive. Timer 0 means the limit is always active.
        /// Otherwise the label says the limit starts after that many seconds.
        /// </summary>
        public string NetworkLimitTimerLabel
        {
            get 
            {
                string res = "";
                if (NetworkLimitTimer == 0 && NetworkLimit > 0)
                {
                    res = String.Format("Sürekli etkin", NetworkLimitTimer);
                }
                else if (NetworkLimit > 0)
                {
                    res = String.Format("{0} sn. sonra etkin", NetworkLimitTimer);
                }
                else
                {
                    res = "";
                }
                return res;
            }
        }

        /// <summary>
        /// Same rules as NetworkLimitTimerLabel, driven by the upload limit and upload timer.
        /// </summary>
        public string NetworkUploadLimitTimerLabel
        {
            get
            {
                string res = "";
                if (NetworkUploadLimitTimer == 0 && NetworkUploadLimit > 0)
                {
                    res = String.Format("Sürekli etkin", NetworkUploadLimitTimer);
                }
                else if (NetworkUploadLimit > 0)
                {
                    res = String.Format("{0} sn. sonra etkin", NetworkUploadLimitTimer);
                }
                else
                {
                    res = "";
                }
                return res;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
