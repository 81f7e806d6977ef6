using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Net;
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class GeneralSettingsViewModel : SettingViewModelBase
    {
        #region Constructors

        public GeneralSettingsViewModel(GeneralSettingSurrogate GeneralSettingSurrogate, Action clearAllClientsName)
        {
            _dns = GeneralSettingSurrogate.DNS;
            _clearAllClientsName = clearAllClientsName;
            oldPass = GeneralSettingSurrogate.ClientPassword;
            this.generalSettingSurrogate = GeneralSettingSurrogate;

            generalSettingSurrogate.PropertyChanged += generalSettingSurrogate_PropertyChanged;
            generalSettingSurrogate.Saved += GeneralSettingSurrogate_Saved;

            foreach (var item in GeneralSettingSurrogate.GetType().GetProperties())
            {
                var property = backupSettings.GetType().GetProperty(item.Name);
                property.SetValue(backupSettings, item.GetValue(GeneralSettingSurrogate, null), null);
            }
        }

        #endregion

        #region Private fields
        private GeneralSettingSurrogate backupSettings = new GeneralSettingSurrogate();
        
        public GeneralSettingSurrogate generalSettingSurrogate;

        private string _dns = "";

        private ObservableCollection<string> _items = new ObservableCollection<string>() { "One", "Two", "Three", "Four", "Five", "8.8.8.8" };

        RelayCommand _BrowseCommand;

        RelayCommand _ClearAllClientNamesCommand;

        #endregion

        #region Event handlers

        private void GeneralSettingSurrogate_Saved(object sender, EventArgs e)
        {
            foreach (var item in generalSettingSurrogate.GetType().GetProperties())
            {
                var property = backupSettings.GetType().GetProperty(item.Name);
                property.SetValue(backupSettings, item.GetValue(generalSettingSurrogate, null), null);
            }
        }

        void generalSettingSurrogate_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        #endregion

        #region Bindable properties

        
        public bool Notification { get { return generalSettingSurrogate.Notification; } set { generalSettingSurrogate.Notification = value; OnPropertyChanged("Notification"); } }

        public string DNS { get { return _dns; }
            set
            {
                _dns = value;
                if (string.IsNullOrWhiteSpace(value) || ((value.Split('.').Length == 4) && IPAddress.TryParse(value, out IPAddress ip)))
                {
                    generalSettingSurrogate.DNS = string.IsNullOrWhiteSpace(value) ? null : value;
                    RemoveError("DNS", "Lütfen geçerli bir ip adresi giriniz.");
                }
                else
                {
                    generalSettingSurrogate.DNS = value;
                    AddError("DNS", "Lütfen geçerli bir ip adresi giriniz.", false);
                }
                OnPropertyChanged("DNS");
            }
        }
        public ObservableCollection<string> DNSList => _items;
        public string NewDNS
        {
            set
            {
                if (DNS != null)
                    return;
                if (!string.IsNullOrEmpty(value))
                {
                    _items.Add(value);
                    DNS = value;
                }
            }
        }
        public string BlockedPageContent { get { return generalSettingSurrogate.BlockedPageContent; } set { generalSettingSurrogate.BlockedPageContent = value; OnPropertyChanged("BlockedPageContent"); } }
        public bool SendUsbChanges { get { return generalSettingSurrogate.SendUsbChanges; } set { generalSettingSurrogate.SendUsbChanges = value; OnPropertyChanged("SendUsbChanges"); } }
        public bool DeclineRemovable { get { return generalSettingSurrogate.DeclineRemovable; } set { generalSettingSurrogate.DeclineRemovable = value; OnPropertyChanged("DeclineRemovable"); } }
        public bool DontAskPassword { get { return generalSettingSurrogate.DontAskPassword; } set { generalSettingSurrogate.DontAskPassword = value; OnPropertyChanged("DontAskPassword"); } }
        public string NetworkLimitLabel
        {
            get
            {
                string tmp = "";
                if (this.NetworkLimit == 0)
                    tmp = "(Devre Dışı)";
                else
                    tmp = string.Format("({0} kb/s)", 128 * this.NetworkLimit);
                return tmp;
            }
        }
        public string NetworkUploadLimitLabel
        {
            get
            {
                string tmp = "";
                if (this.NetworkUploadLimit == 0)
                    tmp = "(Devre Dışı)";
                else
                    tmp = string.Format("({0:0} kb/s)", 128 * this.NetworkUploadLimit);
                return tmp;
            }
        }
        public string NetworkLimitTimerLabel
        {
            get
            {
                string tmp = "";
                if (this.NetworkLimitTimer == 0 && this.NetworkLimit > 0)
                    tmp = "sn. (Sürekli etkin)";
                else if (this.NetworkLimit > 0)
                    tmp = "sn.";
                else
                    tmp = "(Devre dışı)";
                return tmp;
            }
        }
        public string NetworkUploadLimitTimerLabel
        {
            get
            {
                string tmp = "";
                if (this.NetworkUploadLimitTimer == 0 && this.NetworkUploadLimit > 0)
                    tmp = "sn. (Sürekli etkin)";
                else if (this.NetworkUploadLimit > 0)
                    tmp = "sn.";
                else
                    tmp = "(Devre dışı)";
                return tmp;
            }
        }
        public int NetworkLimitTimer
        {
            get
            {
                return this.generalSettingSurrogate.NetworkLimitTimer;
            }
            set
            {
                generalSettingSurrogate.NetworkLimitTimer = value;
                OnPropertyChanged("NetworkLimitTimer");
                OnPropertyChanged("NetworkLimitTimerLabel");
            }
        }
        public int NetworkUploadLimitTimer
        {
            get
            {
                return this.generalSettingSurrogate.NetworkUploadLimitTimer;
            }
            set
            {
                generalSettingSurrogate.NetworkUploadLimitTimer = value;
                OnPropertyChanged("NetworkUploadLimitTimer");
                OnPropertyChanged("NetworkUploadLimitTimerLabel");
            }
        }
        public int NetworkLimit
        {
            get
            {
                return this.generalSettingSurrogate.NetworkLimit;
            }
            set
            {
                generalSettingSurrogate.NetworkLimit = value;
                OnPropertyChanged("NetworkLimit");
                OnPropertyChanged("NetworkLimitLabel");
                OnPropertyChanged("NetworkLimitTimerLabel");
            }
        }
        public decimal NetworkUploadLimit
        {
            get
            {
                return this.generalSettingSurrogate.NetworkUploadLimit;
            }
            set
            {
                generalSettingSurrogate.NetworkUploadLimit = value;
                OnPropertyChanged("NetworkUploadLimit");
                OnPropertyChanged("NetworkUploadLimitLabel");
                OnPropertyChanged("NetworkUploadLimitTimerLabel");
            }
        }
        public string Port
        {
            get
            {
                return this.generalSettingSurrogate.Port.ToString();
            }
            set
            {
                int p = 0;
                if (int.TryParse(value, out p))
                {
                    if (p < 1 || p > 65535)
                    {
                        AddError("Port", "Port alanına lütfen 1 ile 65535 arasında bir değer girin. Varsayılan port numarası 23456", false);
                        generalSettingSurrogate.Port = 0;
                    }
                    else
                    {
                        RemoveError("Port", "Port alanına lütfen 1 ile 65535 arasında bir değer girin. Varsayılan port numarası 23456");
                        generalSettingSurrogate.Port = p;
                    }
                }
                else
                {
                    AddError("Port", "Port alanına lütfen 1 ile 65535 arasında bir değer girin. Varsayılan port numarası 23456", false);
                    generalSettingSurrogate.Port = 0;
                }
                OnPropertyChanged("Port");
            }
        }
        public string ClientPassword
        {
            get
            {
                return "********";
            }
            set
            {
                if (value != "********")
                {
                    if (value.Length < 6 || value.Length > 16)
                    {
                        AddError("ClientPassword", "İstemci şifresi en az 6 en fazla 16 hane olmalıdır.", true);
                        return;
                    }
                    RemoveError("ClientPassword", "İstemci şifresi en az 6 en fazla 16 hane olmalıdır.");
                    generalSettingSurrogate.ClientPassword = value.ToMD5();
                    OnPropertyChanged("ClientPassword");
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        generalSettingSurrogate.ClientPassword = oldPass;
                        RemoveError("ClientPassword", "İstemci şifresi en az 6 en fazla 16 hane olmalıdır.");
                        OnPropertyChanged("ClientPassword");
                    }
                    else
                        RemoveError("ClientPassword", "İstemci şifresi en az 6 en fazla 16 hane olmalıdır.");
                }
            }
        }

        private string oldPass;


        public bool Active { get { return this.generalSettingSurrogate.Active; } set { this.generalSettingSurrogate.Active = value; if (!value) this.ContentFilterActive = false; OnPropertyChanged("ContentFilterCheckboxEnable"); OnPropertyChanged("Active"); } }
        public bool ContentFilterActive { get { return this.generalSettingSurrogate.ContentFilterActive; } set { this.generalSettingSurrogate.ContentFilterActive = value; OnPropertyChanged("ContentFilterActive"); } }
        public bool ContentFilterBlock { get { return this.generalSettingSurrogate.ContentFilterBlock; } set { this.generalSettingSurrogate.ContentFilterBlock = value; OnPropertyChanged("ContentFilterBlock"); } }
        public int DefaultProcessBehavior { get { return this.generalSettingSurrogate.DefaultProcessBehavior; } set { this.generalSettingSurrogate.DefaultProcessBehavior = value; OnPropertyChanged("DefaultProcessBehavior"); } }
        public bool ContentFilterCheckboxEnable { get { return this.Active; } }
        public RelayCommand BrowseCommand
        {
            get
            {
                if (_BrowseCommand == null)
                {
                    _BrowseCommand = new RelayCommand(OnBrowse);
                }
                return _BrowseCommand;
            }
            set
            {
                _BrowseCommand = value;
                OnPropertyChanged("BrowseCommand");
            }
        }
        void OnBrowse(object obj)
        {
            var folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowser.Description = "IP Log hedef klasörünü seçiniz.";
            folderBrowser.ShowNewFolderButton = true;
            folderBrowser.RootFolder = Environment.SpecialFolder.MyComputer;
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                this.IPLogExportPath = folderBrowser.SelectedPath;
        }
        public string IPLogExportPath
        {
            get
            {
                return this.generalSettingSurrogate.IPLogExportPath;
            }
            set
            {
                generalSettingSurrogate.IPLogExportPath = value;
                if (string.IsNullOrWhiteSpace(this.IPLogExportPath))
                    this.AddError("IPLogExportPath", "IP Log dışa aktarma yolu boş olamaz", false);
                else
                    this.RemoveError("IPLogExportPath", "IP Log dışa aktarma yolu boş olamaz");
                OnPropertyChanged("IPLogExportPath");
            }
        }
        public bool IPLogAutoExportEnabled
        {
            get
            {
                return this.generalSettingSurrogate.IPLogAutoExportEnabled;
            }
            set
            {
                generalSettingSurrogate.IPLogAutoExportEnabled = value;
                OnPropertyChanged("IPLogAutoExportEnabled");
            }
        }
        public DateTime? IPLogExportTime
        {
            get
            {
                var t = DateTime.Now;
                t = t.Date;
                return t.Add(this.generalSettingSurrogate.IPLogExportTime ?? new TimeSpan(23, 0, 0));
            }
            set
            {
                if (value.HasValue)
                {
                    this.generalSettingSurrogate.IPLogExportTime = TimeSpan.FromMinutes(Math.Abs((value.Value - DateTime.Now.Date).TotalMinutes));
                    if (this.generalSettingSurrogate.IPLogExportTime >= TimeSpan.FromDays(1) || this.generalSettingSurrogate.IPLogExportTime.Value.TotalMinutes < 1)
                        this.generalSettingSurrogate.IPLogExportTime = new TimeSpan(23, 59, 59);
                }
                else
                    this.generalSettingSurrogate.IPLogExportTime = null;
                OnPropertyChanged("IPLogExportTime");
            }
        }
        public int ConnectedCount
        {
            get
            {
                return generalSettingSurrogate.ConnectedCount;
            }
        }
        public int BandWidth
        {
            get
            {
                return generalSettingSurrogate.BandWith;
            }
            set
            {
                generalSettingSurrogate.BandWith = value;
                OnPropertyChanged("BandWidth");
            }
        }
        public bool SnapToClientNumber { get { return generalSettingSurrogate.SnapToClientNumber; } set { generalSettingSurrogate.SnapToClientNumber = value; OnPropertyChanged("SnapToClientNumber"); } }
        public RelayCommand ClearAllClientNamesCommand
        {
            get
            {
                if (_ClearAllClientNamesCommand == null)
                {
                    _ClearAllClientNamesCommand = new RelayCommand((param) => this.OnClearAllClientNames(param));
                }
                return _ClearAllClientNamesCommand;
            }
        }
        void OnClearAllClientNames(object param)
        {
            if (this._clearAllClientsName != null)
                _clearAllClientsName();
        }
        #endregion

        public override void Save()
        {
            new GeneralSettingRepository().SaveGeneralSetting(this.generalSettingSurrogate);
        }

        private Action _clearAllClientsName;

        #region Overridden methods

        protected override void OnDispose()
        {
            foreach (var item in backupSettings.GetType().GetProperties())
            {
                var property = generalSettingSurrogate.GetType().GetProperty(item.Name);
                property.SetValue(generalSettingSurrogate, item.GetValue(backupSettings, null), null);
            }
            _dns = generalSettingSurrogate.DNS;
            base.OnDispose();
        }


        public override void Delete()
        {
        }

        #endregion
    }
}
