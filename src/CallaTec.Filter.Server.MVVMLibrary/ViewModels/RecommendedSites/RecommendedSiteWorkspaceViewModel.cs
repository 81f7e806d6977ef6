/*
 * Keeps the list of recommended sites in step with a SignalR client and lets the user propose,
 * vote on and adopt sites. Assigning SignalRClient installs five callbacks. Each callback that
 * changes the list runs its work on the WPF dispatcher with Invoke, so the bound collection
 * changes only on the UI thread. Proposing a site sends it to the server and adds nothing locally;
 * items enter the list only through the NewRecommendedSite and RecommendedSites callbacks.
 * ApplyCommand sends pending votes and passes accepted, valid items to the host through
 * AddWebSiteToRepository. Adding a single item goes through the same delegate via
 * OnRecommendAddToList.
 */
using CallaTec.Filter.SignalR.Core;
using CallaTec.Filter.SignalR.Commons;
using CallaTec.MVVM;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Linq;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using System.Windows.Forms;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.RecommendedSites
{
    public class RecommendedSiteWorkspaceViewModel : ViewModelBase
    {
        private ObservableCollection<RecommendedSiteViewModel> _RecommendedSites;
        private RelayCommand _ApplyCommand;
        private SignalRClientForServer _SignalRClient;
        private RelayCommand _AddSiteCommand;
        public int UserID;

        /// <summary>
        /// Supplied by the host; receives the address, the site type and a callback to run when the
        /// site has been stored. When it is null, nothing is added to the repository.
        /// </summary>
        public Action<string, int, Action> AddWebSiteToRepository;

        private bool _PlaySound;
        private string _Address;
        private string _Header;
        private string _NewSiteCount;
        private bool _TabShowMe;

        private GeneralSettingsViewModel _generalSettings;
        /// <summary>
        /// Counts sites that arrived while the tab was hidden. It feeds NewSiteCount and is reset
        /// when the tab is shown.
        /// </summary>
        private int addedNewSiteCount = 0;

        public RecommendedSiteWorkspaceViewModel(GeneralSettingsViewModel generalSetting)
        {
            this.Header = "Önerilen Siteler";
            this._generalSettings = generalSetting;

            // Two choices for the view, with values 0 and 1. The chosen value arrives through
            // SelectedSiteType and is sent with a new recommendation.
            SiteTypes = new List<SiteType>();
            SiteTypes.Add(new SiteType()
            {
                Name = "Yasak Site",
                Value = 0
            });
            SiteTypes.Add(new SiteType()
            {
                Name = "İzin Verilen",
                Value = 1
            });
        }

        public int SelectedSiteType { get; set; }

        public List<SiteType> SiteTypes { get; set; }

        public bool PlaySound
        {
            get
            {
                return _generalSettings.generalSettingSurrogate.RecommendedSitePlaySound;
            }
            // Every change saves the whole general setting at once. No change notification is
            // raised, so the view keeps the value it set itself.
            set
            {
                _generalSettings.generalSettingSurrogate.RecommendedSitePlaySound = value;
                new Data.Repository.GeneralSettingRepository().SaveGeneralSetting(_generalSettings.generalSettingSurrogate);
            }
        }

        public string NewSiteCount
        {
            get
            {
                // Shows nothing while the tab is visible or no new sites are counted; otherwise
                // shows the count in parentheses, for example 3 gives "(3)".
                if (TabShowMe || addedNewSiteCount <= 0) return "";
                return string.Format("({0})", addedNewSiteCount);
            }
        }

        public bool TabShowMe
        {
            get { return _TabShowMe; }
            set
            {
                _TabShowMe = value;
                // Opening the tab clears the counter and refreshes the badge. Hiding the tab
                // leaves the counter as it is.
                if (value)
                {
                    addedNewSiteCount = 0;
                    OnPropertyChanged("NewSiteCount");
                }
                OnPropertyChanged("TabShowMe");
            }
        }

        

        public string Header
        {
            get { return _Header; }
            set
            {
                _Header = value;
                OnPropertyChanged("Header");
            }
        }

        public ObservableCollection<RecommendedSiteViewModel> RecommendedSites
        {
            get
            {
                if (_RecommendedSites == null)
                {
                    _RecommendedSites = new ObservableCollection<RecommendedSiteViewModel>();
                }
                return _RecommendedSites;
            }
            set
            {
                _RecommendedSites = value;
                OnPropertyChanged("RecommendedSites");
            }
        }

        public string Address
        {
            get
            {
                return _Address;
            }
            set
            {
                // Null or whitespace is stored unchanged. Any other value goes through
                // IdnMapping.GetAscii, so non-ASCII labels become their xn-- Punycode form.
                // GetAscii throws ArgumentException for input it cannot map.
                var idn = new System.Globalization.IdnMapping();
                this._Address = String.IsNullOrWhiteSpace(value) ? value : idn.GetAscii(value);
                OnPropertyChanged("Address");
            }
        }

        public int SiteType {
            get;set;
        }

        public void AddRecommendSite(RecommendedSiteViewModel model)
        {
            // IDs stay unique because an item whose ID is already present is ignored. New items go
            // to the top of the list.
            if (this.RecommendedSites != null && (this.RecommendedSites.Where(u => u.ID == model.ID).Count() == 0))
            {
                this.RecommendedSites.Insert(0, model);
            }
        }

        public void UpdateRecommendSite(RecommendedSiteViewModel model)
        {
            // SingleOrDefault relies on the ID uniqueness kept by AddRecommendSite and would throw
            // if two items shared an ID.
            var item = this.RecommendedSites.Where(u => u.ID == model.ID).SingleOrDefault();
            if (item != null)
            {
                item.TotalDecide = model.TotalDecide;
                item.TotalRightDecide = model.TotalRightDecide;
            }
        }

        public void RemoveRecommendedSite(int ID)
        {
            var item = this.RecommendedSites.Where(u => u.ID == ID).SingleOrDefault();
            if (item != null)
            {
                this.RecommendedSites.Remove(item);
            }
        }

        public RelayCommand AddSiteCommand
        {
            get
            {
                if (_AddSiteCommand == null)
                {
                    _AddSiteCommand = new RelayCommand(param => OnAddSite(param), (param) => CanAddSite(param));
                }
                return _AddSiteCommand;
            }
            set
            {
                
            }
        }

        private bool CanAddSite(object param)
        {
            // Enabled only once a client is attached and Address passes ValidateUrl. Typing into
            // Address does not requery this, so the view's own command requery decides when it
            // refreshes.
            return SignalRClient != null && ValidateUrl(this.Address);
        }

        private void OnAddSite(object param)
        {
            var fixedAddress = Utilities.URLUtility.FixUrl(this.Address);
            // The site is only sent to the server here. It appears in the list when the server's
            // NewRecommendedSite callback delivers it.
            SignalRClient.AddRecommendSite(this.UserID, this.SelectedSiteType, fixedAddress, false);
            this.Address = "";
            // Clearing Address leaves ValidateUrl failing, and the explicit requery disables the
            // button at once.
            this.AddSiteCommand.RaiseCanExecuteChanged();
        }

        public RelayCommand ApplyCommand
        {
            get
            {
                if (_ApplyCommand == null)
                {
                    _ApplyCommand = new RelayCommand(param => OnApply(param), (param) => CanApply(param));
                }
                return _ApplyCommand;
            }
            set
            {
                _ApplyCommand = value;
                OnPropertyChanged("ApplyCommand");
            }
        }

        private bool CanApply(object param)
        {
            return true;
        }

        private void OnApply(object param)
        {
            var forSendingSiteList = new List<SignalRRecommendedSite>();
            // For each item, a vote is sent only while it is unvoted: 1 for a right decision, 0
            // for a bad one, and nothing when neither is set. Items that are accepted and pass
            // their own ValidateUrl go to the repository. Clearing Accept afterwards keeps a later
            // Apply from adding them again.
            foreach (var item in this.RecommendedSites)
            {
                var valid = item.Accept && item.ValidateUrl(item.Address);

                if (item.IsNotVoted)
                {
                    if (item.RightDecide) SignalRClient.Invoke("RecommendDecide", item.ID, 1);
                    else if (item.BadDecide) SignalRClient.Invoke("RecommendDecide", item.ID, 0);
                }

                if (valid)
                {
                    if (AddWebSiteToRepository != null) AddWebSiteToRepository(item.Address, item.SiteRecommendType, () =>
                    {
                        item.RaisePropertyChanged("IsEnableCanAdd");
                    });
                    item.Accept = false;
                }
            }
        }

        /// <summary>
        /// The same unanchored regex and http normalisation as elsewhere. The address only has to
        /// parse and pass FixUrl; there is no repository lookup and no caching here.
        /// </summary>
        private bool ValidateUrl(string url)
        {
            if (!String.IsNullOrWhiteSpace(url) && Regex.IsMatch(url, @"(?<domain>((?=[a-z0-9-]{1,63}\.)[a-z0-9]+(-[a-z0-9]+)*\.)+[a-z]{2,63}|(?:[0-9]{1,3}\.){3}[0-9]{1,3})(?<file>/[-A-Z0-9+&@#/%=~_|!:,.;]*)?(?<parameters>\?[A-Z0-9+&@#/%=~_\-|!:,.;]*)?", RegexOptions.IgnoreCase))
            {
                if (url.IndexOf("https://") == 0)
                {
                    url = url.Replace("https://", "");
                }

                if (url.IndexOf("http://") != 0)
                {
                    url = "http://" + url;
                }
                try
                {
                    var uri = new System.Uri(url);
                    return Utilities.URLUtility.FixUrl(uri.Host + uri.AbsolutePath) != null;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
            return false;
        }

        public SignalRClientForServer SignalRClient
        {
            get
            {
                return _SignalRClient;
            }
            set
            {
                // The callbacks are installed only for a non-null client. A later client gets its
                // own callbacks, while the earlier one keeps the delegates it was given.
                _SignalRClient = value;
                if (_SignalRClient != null)
                {
                    _SignalRClient.AddRecommendSiteFailed = new Action<string>(AddRecommendSiteFailed);
                    _SignalRClient.NewRecommendedSite = new Action<SignalRRecommendedSite>(NewRecommendSite);
                    _SignalRClient.RecommendedSites = new Action<byte[]>(RecommendSites);
                    _SignalRClient.RecommendedSiteRemoved = new Action<int>(RecommendedSiteRemoved);
                    _SignalRClient.DecideUpdated = new Action<int, int, int, bool>(DecideUpdated);
                }
            }
        }

        private void DecideUpdated(int id, int totalDecide, int rightDecide, bool isNotVoted)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var item = this.RecommendedSites.Where(c => c.ID == id).FirstOrDefault();
                if (item != null)
                {
                    item.TotalRightDecide = rightDecide;
                    item.TotalDecide = totalDecide;
                    // A server report can mark an item as voted but never marks it as unvoted
                    // again.
                    if (!isNotVoted)
                    {
                        item.IsNotVoted = false;
                    }
                }
            });
        }

        private void RecommendedSiteRemoved(int id)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                this.RemoveRecommendedSite(id);
            });
        }

        private void RecommendSites(byte[] data)
        {
            // Decompression runs on the calling thread. Only the list rebuild is marshalled to the
            // UI thread. A null result leaves the current list untouched.
            var compresser = new Utilities.GZip();
            var sites = compresser.Decompress<List<SignalRRecommendedSite>>(data);
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (sites != null)
                {
                    // Because AddRecommendSite inserts each item at the top, the list ends up in
                    // the reverse of the received order. For example, A, B, C received gives C, B,
                    // A.
                    this.RecommendedSites.Clear();
                    foreach (var item in sites)
                    {
                        this.AddRecommendSite(createViewModel(item));
                    }
                }
            });
        }

        private void NewRecommendSite(SignalRRecommendedSite item)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                this.AddRecommendSite(createViewModel(item));
                // A site arriving while the tab is hidden increments the badge, for example from
                // "(2)" to "(3)". The sound plays whether or not the tab is visible.
                if (TabShowMe == false)
                {
                    addedNewSiteCount++;
                    OnPropertyChanged("NewSiteCount");
                }
                if (PlaySound) System.Media.SystemSounds.Asterisk.Play();
            });
        }

        private RecommendedSiteViewModel createViewModel(SignalRRecommendedSite item)
        {
            return new RecommendedSiteViewModel()
            {
                ID = item.ID,
                Address = item.Address,
                IsNotVoted = item.IsNotVoted,
                RecommendCafeID = item.LicenceID,
                RecommendCafeName = item.CafeName,
                TotalDecide = item.TotalDecided,
                TotalRightDecide = item.RightDecided,
                RemoveEnable = this.UserID == item.LicenceID,
                RemoveMe = new Action<RecommendedSiteViewModel>(RemoveRecommendSite),
                RecommendAddToList = new Func<string, int, bool>(OnRecommendAddToList),
                SiteRecommendType = item.SiteType
            };
        }

        /// <summary>
        /// "Add to list" of one item goes the same way as an accepted item in OnApply.
        /// </summary>
        private bool OnRecommendAddToList(string address, int siteType)
        {
            // Returns false without doing anything when the host has not supplied
            // AddWebSiteToRepository. After storing, every item with the same address refreshes
            // IsEnableCanAdd, not only the one clicked.
            if (AddWebSiteToRepository == null)
                return false;
            AddWebSiteToRepository(address, siteType, () =>
            {
                foreach (var item in this.RecommendedSites.Where(u => u.Address == address).ToList())
                    item.RaisePropertyChanged("IsEnableCanAdd");
            });
            return true;
        }

        private void RemoveRecommendSite(RecommendedSiteViewModel obj)
        {
            // Only the server request is made here. The item leaves the list when
            // RecommendedSiteRemoved arrives.
            SignalRClient.RemoveRecommendSite(obj.ID);
        }

        private void AddRecommendSiteFailed(string obj)
        {
            // Shown directly on the thread that raised the callback, without going through the
            // dispatcher.
            System.Windows.Forms.MessageBox.Show(obj, "CallaTec Filter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
    }

    public class SiteType
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
