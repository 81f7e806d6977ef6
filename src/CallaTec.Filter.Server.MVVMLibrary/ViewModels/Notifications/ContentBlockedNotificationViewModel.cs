/*
 * Builds the detail view for a notification about content found on a page. It shows how many words
 * matched and lets the user add one of several URL forms to the blocked or the allowed list. The
 * constructor stores the inputs and then fills AvailableURLs from URL, preselecting the host form
 * in SelectedUrl. AddToCommand's can-execute check runs ValidateUrl on SelectedUrl and caches each
 * answer per string. Executing the command asks for confirmation, then raises AddToBlocked or
 * AddToAllowed and after it OperationComplate, so subscribers must already be attached when the
 * button is pressed.
 */
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Utilities;
using CallaTec.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    public class ContentBlockedNotificationViewModel : NotificationDetailsViewModelBase
    {
        private string _Url;
        private RelayCommand _AddToCommand;
        private List<string> _AvailableURLs;
        private string _SelectedUrl;
        private bool _Allowed;
        private bool? validated = null;
        private bool _NotSubLink;

        public event EventHandler AddToBlocked, AddToAllowed;
        public override event EventHandler OperationComplate;

        /// <summary>
        /// Order matters: URL must be assigned before SetAvailableUrls, which reads it. A URL that
        /// new Uri cannot parse throws out of the constructor.
        /// </summary>
        public ContentBlockedNotificationViewModel(string ustUrl, string url, int findedWordsCount, bool allowed, string findedwords)
        {
            this.findedWords = findedwords;
            this.URL = url;
            this.UstURL = ustUrl;
            this.WordsCount = findedWordsCount;
            this.Allowed = allowed;
            this.SetAvailableUrls();
        }

        private string findedWords = "";
        /// <summary>
        /// Cache keyed by the exact string passed to ValidateUrl, so the regex and the repository
        /// query run once per string for each instance. Repeated CanExecute queries for the same
        /// SelectedUrl reuse the stored answer.
        /// </summary>
        private Dictionary<string, bool> validateDictionary = new Dictionary<string, bool>();

        private int WordsCount { get; set; }
        private string UstURL { get; set; }

        public string Title
        {
            get
            {
                // Combines the match count and the matched words with fixed text, for example 3
                // and the words string giving "3 tane ... kelimeleri bulundu...".
                return WordsCount.ToString() + " tane " + findedWords + " kelimeleri bulundu. Aşağıdaki listeden bir url seçip engelleyebilir veya tamamen izin verebilirsiniz. Eklediğiniz url'in kapsadığı alt bağlantıları da etkilenecektir ve tekrar bu url için bildirim almayacaksınız.";
            }
        }

        public string URL
        {
            get
            {
                return _Url;
            }
            set
            {
                _Url = value;
                OnPropertyChanged("URL");
            }
        }

        public List<string> AvailableURLs
        {
            get
            {
                if (_AvailableURLs == null)
                {
                    _AvailableURLs = new List<string>();
                }
                return _AvailableURLs;
            }
        }

        public bool NotSublink
        {
            get { return _NotSubLink; }
            set
            {
                _NotSubLink = value; OnPropertyChanged("NotSublink");
            }
        }

        public string SelectedUrl
        {
            get
            {
                return _SelectedUrl;
            }
            set
            {
                _SelectedUrl = value;
                OnPropertyChanged("SelectedUrl");
                // Re-evaluates the block and allow buttons for the newly chosen URL; reading
                // AddToCommand here also creates the command if it does not exist yet.
                this.AddToCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand AddToCommand
        {
            get
            {
                if (_AddToCommand == null)
                {
                    _AddToCommand = new RelayCommand(OnAddTo, CanAddTo);
                }
                return _AddToCommand;
            }
            set
            {
                _AddToCommand = value;
                OnPropertyChanged("AddToCommand");
            }
        }

        /// <summary>
        /// Both recognised button parameters are gated by the same ValidateUrl check of
        /// SelectedUrl. A null, blank or unknown parameter disables the button.
        /// </summary>
        private bool CanAddTo(object obj)
        {
            var param = obj as string;
            if (!String.IsNullOrWhiteSpace(param))
            {
                if (param == "blockbutton")
                {
                    return ValidateUrl(this.SelectedUrl);
                }
                else if(param == "allowbutton")
                {
                    return ValidateUrl(this.SelectedUrl);
                }
            }
            return false;
        }

        private void OnAddTo(object obj)
        {
            var param = obj as string;
            if (!String.IsNullOrWhiteSpace(param))
            {
                // The subscriber check comes before the dialog in the && chain, so no dialog
                // appears when nobody listens. The dialog defaults to No, and only Yes raises the
                // list event, followed by OperationComplate.
                if (param == "blockbutton" && AddToBlocked != null &&
                    System.Windows.MessageBox.Show("Siteyi yasaklılar listesine eklemek istediğinizden emin misiniz?", "CallaTec Filter", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                {
                    AddToBlocked(this, EventArgs.Empty);
                    if (OperationComplate != null)
                        OperationComplate(this, EventArgs.Empty);
                }
                else if (param == "allowbutton" && AddToAllowed != null &&
                    System.Windows.MessageBox.Show("Siteyi izinliler listesine eklemek istediğinizden emin misiniz?", "CallaTec Filter", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                {
                    AddToAllowed(this, EventArgs.Empty);
                    if (OperationComplate != null)
                        OperationComplate(this, EventArgs.Empty);
                }
            }
        }

        public bool Allowed
        {
            get
            {
                return _Allowed;
            }
            set
            {
                _Allowed = value;
                OnPropertyChanged("Allowed");
            }
        }

        private void SetAvailableUrls()
        {
            var url = this.URL;
            if (url.IndexOf("https://") == 0)
            {
                url = url.Replace("https://", "");
            }

            if (url.IndexOf("http://") != 0)
            {
                url = "http://" + url;
            }


            var uri = new Uri(url);
            var fixedHost = Utilities.URLUtility.FixUrl(uri.Host);
            var fixedHostWithAllSubdomains = Utilities.URLUtility.OnlyDomainFromWithSubdomains(uri.Host);
            var fixedFullUrl = Utilities.URLUtility.FixUrl(uri.Host + uri.AbsolutePath);
            var fixedUrl = Utilities.URLUtility.FixUrl(this.URL);
            this.SelectedUrl = fixedHost;
            // A candidate is added only when it differs from the one after it, so identical forms
            // do not appear twice in the list.
            if (fixedHost != fixedHostWithAllSubdomains)
            {
                AvailableURLs.Add(fixedHostWithAllSubdomains);
            }
            AvailableURLs.Add(fixedHost);

            if (fixedUrl != fixedFullUrl)
            {
                AvailableURLs.Add(fixedFullUrl);
            }

            AvailableURLs.Add(fixedUrl);
        }

        /// <summary>
        /// Returns false for null. A string already in the cache returns its stored answer.
        /// Otherwise the string must pass the regex and be parsed as an http URL, and its host plus
        /// path must pass FixUrl. The result is stored under the original string, even though the
        /// string is rewritten in between.
        /// </summary>
        private bool ValidateUrl(string url)
        {
            if (url == null)
            {
                return false;
            }
            var oldUrl = url;
            // The pattern is unanchored and case-insensitive, so it succeeds when any part of the
            // string looks like a dotted domain or a dotted four-part number.
            if (!validateDictionary.ContainsKey(oldUrl) && !String.IsNullOrWhiteSpace(url) && System.Text.RegularExpressions.Regex.IsMatch(url, @"(?<domain>((?=[a-z0-9-]{1,63}\.)[a-z0-9]+(-[a-z0-9]+)*\.)+[a-z]{2,63}|(?:[0-9]{1,3}\.){3}[0-9]{1,3})(?<file>/[-A-Z0-9+&@#/%=~_|!:,.;]*)?(?<parameters>\?[A-Z0-9+&@#/%=~_\-|!:,.;]*)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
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
                    var uri = new Uri(url);
                    var fixedUrl = Utilities.URLUtility.FixUrl(uri.Host + uri.AbsolutePath);
                    // The URL counts as valid only when FixUrl returns a value and
                    // BeniKapsayanWebSiteleri with WebSiteEnum.ALL returns an empty collection for
                    // it.
                    this.validated = fixedUrl != null && Data.Repository.WebSiteRepository.BeniKapsayanWebSiteleri(fixedUrl, Data.Repository.WebSiteEnum.ALL).Count < 1;
                    return this.validateDictionary[oldUrl] = this.validated.Value;
                }
                catch (Exception ex)
                {
                    // Any exception from parsing or from the repository call is cached as false,
                    // so that string is not tried again.
                    return this.validateDictionary[oldUrl] = false;
                }
            }
            else
            {
                // This branch is reached for blank strings, strings the regex rejects, and strings
                // already cached. New ones are stored as false and cached ones keep their earlier
                // answer.
                if (!this.validateDictionary.ContainsKey(url))
                {
                    return this.validateDictionary[oldUrl] = false;
                }
                else
                {
                    return this.validateDictionary[oldUrl];
                }
            }
        }
    }
}
