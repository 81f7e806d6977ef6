/*
 * Holds one recommended site for display and voting: its address, cafe, recommendation type and
 * vote flags, plus vote totals from which a percentage is derived. The two commands do no work
 * themselves but call the RecommendAddToList and RemoveMe callbacks that the owner assigns.
 * IsEnableCanAdd runs ValidateUrl on each read, which checks the address against a pattern and
 * then asks WebSiteRepository for sites that cover it. The result of the last repository check is
 * kept in validated and returned again when a later address fails the pattern.
 */
using System;
using System.Windows.Forms;
using System.Windows.Media;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.MVVM;
using System.Text.RegularExpressions;
using CallaTec.Filter.Utilities;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.RecommendedSites
{
    public class RecommendedSiteViewModel : ViewModelBase
    {
        private string _Address;
        private string _RecommendCafeName;
        private int _RecommendedCafeID;
        private int _SiteRecommendType;
        private RelayCommand _AddToListCommand;
        private int _ID;
        /// <summary>
        /// Null until ValidateUrl completes one repository check, then holds that result; returned
        /// as-is whenever the address fails the pattern check.
        /// </summary>
        bool? validated;
        private bool _Accept;
        private bool _BadDecide;
        private int _TotalDecide;
        private int _TotalRightDecide;
        private bool _RightDecide;
        private RelayCommand _RemoveRecommend;
        private bool _IsNotVoted;

        /// <summary>
        /// Set by the owner and called with Address and SiteRecommendType; OnAddToListCommand
        /// ignores the returned bool.
        /// </summary>
        public Func<string, int, bool> RecommendAddToList;        
        /// <summary>
        /// Set by the owner and called with this instance; while it is null, the remove command
        /// shows no confirmation and does nothing.
        /// </summary>
        public Action<RecommendedSiteViewModel> RemoveMe;

        public RecommendedSiteViewModel()
        { }

        public int ID
        {
            get { return _ID; }
            set
            {
                _ID = value;
                OnPropertyChanged("ID");
            }
        }

        public string Address
        {
            get { return _Address; }
            set
            {
                _Address = value;
                OnPropertyChanged("Address");
                // NavigateAddress is built from Address, so it is notified here too.
                OnPropertyChanged("NavigateAddress");
            }
        }

        public Uri NavigateAddress
        {
            get { return new Uri("http://" + Address); }
        }

        public string RecommendCafeName
        {
            get { return _RecommendCafeName; }
            set
            {
                _RecommendCafeName = value;
                OnPropertyChanged("RecommendCafeName");
            }
        }

        public int RecommendCafeID
        {
            get { return _RecommendedCafeID; }
            set
            {
                _RecommendedCafeID = value;
                OnPropertyChanged("RecommendCafeID");
            }
        }

        public int SiteRecommendType
        {
            get { return _SiteRecommendType; }
            set
            {
                _SiteRecommendType = value;
                OnPropertyChanged("SiteRecommendType");
            }
        }

        /// <summary>
        /// Setting true forces RightDecide true and BadDecide false; setting false leaves both
        /// flags as they were but still raises their notifications.
        /// </summary>
        public bool Accept
        {
            get { return _Accept; }
            set
            {
                _Accept = value;
                if (_Accept)
                {
                    _BadDecide = !value;
                    RightDecide = value;
                }
                OnPropertyChanged("RightDecide");
                OnPropertyChanged("BadDecide");
                OnPropertyChanged("Accept");
            }
        }

        /// <summary>
        /// RightDecide and BadDecide are kept as complements: each setter writes the other, so
        /// setting BadDecide true leaves RightDecide false and _BadDecide true.
        /// </summary>
        public bool RightDecide
        {
            get { return _RightDecide; }
            set
            {
                _RightDecide = value;
                _BadDecide = !value;
                OnPropertyChanged("BadDecide");
                OnPropertyChanged("Accept");
                OnPropertyChanged("RightDecide");
            }
        }

        public bool BadDecide
        {
            get { return _BadDecide; }
            set
            {
                _BadDecide = value;
                RightDecide = !value;
                OnPropertyChanged("RightDecide");
                OnPropertyChanged("Accept");
                OnPropertyChanged("BadDecide");
            }
        }

        public int TotalDecide
        {
            get { return _TotalDecide; }
            set
            {
                _TotalDecide = value;
                OnPropertyChanged("TotalDecide");
                OnPropertyChanged("RightDecideRatio");
            }
        }

        public int TotalRightDecide
        {
            get { return _TotalRightDecide; }
            set
            {
                _TotalRightDecide = value;
                OnPropertyChanged("TotalRightDecide");
                OnPropertyChanged("RightDecideRatio");
            }
        }

        public double RightDecideRatio
        {
            // A percentage of right decisions: with TotalDecide 8 and TotalRightDecide 6, 100.0 /
            // 8 * 6 gives 75.0. A zero total returns 0.0 rather than a non-finite double.
            get { if (TotalDecide > 0) return 100.0 / this.TotalDecide * this.TotalRightDecide; else return 0.0; }
        }

        /// <summary>
        /// Raises no change notification; CanRemoveRecommend reads it each time the command state
        /// is queried.
        /// </summary>
        public bool RemoveEnable { get; set; }

        public bool IsNotVoted
        {
            get { return _IsNotVoted; }
            set { _IsNotVoted = value; OnPropertyChanged("IsNotVoted"); }
        }

        public bool IsEnableCanAdd
        {
            // Each read runs ValidateUrl, so it can reach the repository.
            get { return ValidateUrl(Address); }
        }

        public System.Windows.Media.Brush TypeColor
        {
            get
            {
                // Any nonzero type is dark green; only 0 is red.
                if (SiteRecommendType != 0)
                    return Brushes.DarkGreen;
                else
                    return Brushes.Red;
            }
        }

        public RelayCommand RemoveRecommend
        {
            get
            {
                // Created on first read and reused afterwards.
                if (_RemoveRecommend == null)
                    _RemoveRecommend = new RelayCommand(param => OnRemoveRecommend(param), param => CanRemoveRecommend(param));
                return _RemoveRecommend;
            }
            set
            {
                _RemoveRecommend = value;
                OnPropertyChanged("RemoveRecommend");
            }
        }

        private bool CanRemoveRecommend(object param)
        {
            return RemoveEnable;
        }

        private void OnRemoveRecommend(object param)
        {
            // The Yes/No dialog is shown only when RemoveMe is set, and only a Yes answer calls
            // it.
            if (this.RemoveMe != null && System.Windows.Forms.MessageBox.Show("Bu siteyi kaldırmak istediğinize emin misiniz?", "CallaTec Filter", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                RemoveMe(this);
        }

        public RelayCommand AddToListCommand
        {
            get
            {
                if (_AddToListCommand == null)
                    _AddToListCommand = new RelayCommand(param => OnAddToListCommand(param), param => CanAddToList(param));
                return _AddToListCommand;
            }
            set
            {
                _AddToListCommand = value;
            }
        }

        private bool CanAddToList(object param)
        {
            // Always enabled; whether the address is added is left to the RecommendAddToList
            // callback.
            return true;
        }

        private void OnAddToListCommand(object param)
        {
            if (this.RecommendAddToList != null)
                RecommendAddToList(this.Address, this.SiteRecommendType);
        }

        internal bool ValidateUrl(string url)
        {
            // The pattern has no anchors, so it passes any input that contains a domain-like part
            // (labels and a 2–63 letter ending) or four dotted groups of 1–3 digits, with optional
            // path and query; letter case is ignored.
            if (String.IsNullOrWhiteSpace(url) || !Regex.IsMatch(url, @"(?<domain>((?=[a-z0-9-]{1,63}\.)[a-z0-9]+(-[a-z0-9]+)*\.)+[a-z]{2,63}|(?:[0-9]{1,3}\.){3}[0-9]{1,3})(?<file>/[-A-Z0-9+&@#/%=~_|!:,.;]*)?(?<parameters>\?[A-Z0-9+&@#/%=~_\-|!:,.;]*)?", RegexOptions.IgnoreCase))
            {
                // A failed pattern check never updates validated; it returns the last stored
                // result, or false if none exists.
                if (validated == null)
                    return false;
                return validated.Value;
            }
            if (url.IndexOf("https://") == 0)
                url = url.Replace("https://", "");
            if (url.IndexOf("http://") != 0)
                url = "http://" + url;
            try
            {
                Uri uri = new Uri(url);
                // Host and path go through FixUrl; a null result counts as invalid.
                var host = URLUtility.FixUrl(uri.Host + uri.AbsolutePath);
                // Valid only when the repository returns no site for the ALLOWED_BLOCKED |
                // EDITABLE flags; the result is stored for later failed pattern checks.
                validated = host != null && WebSiteRepository.BeniKapsayanWebSiteleri(host, WebSiteEnum.ALLOWED_BLOCKED | WebSiteEnum.EDITABLE).Count < 1;
                return validated.Value;
            }
            catch (Exception)
            {
                // A parse or repository exception returns false and leaves validated unchanged.
                return false;
            }
        }

        /// <summary>
        /// Lets other classes in the assembly raise notifications for this instance, for example
        /// for computed properties such as IsEnableCanAdd.
        /// </summary>
        internal void RaisePropertyChanged(string p)
        {
            OnPropertyChanged(p);
        }
    }
}
