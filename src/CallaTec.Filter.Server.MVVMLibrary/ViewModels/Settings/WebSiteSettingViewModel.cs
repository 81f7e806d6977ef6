/*
 * Wraps one WebSiteSurrogate record for editing in a settings list. Property setters write
 * straight to the record and raise change notifications for the display properties that depend on
 * them. The Address setter also runs validation, which adds or clears errors on the base class
 * under the "Address" key. Save and Delete each create a WebSiteRepository and pass the record to
 * it. Save first normalizes the address with URLUtility.FixUrl and writes nothing when that leaves
 * blank text.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;

#region "Imports ..."

using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Utilities;

#endregion // "Imports ..."

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    #region "WebSiteSettingViewModel"

    public class WebSiteSettingViewModel : SettingViewModelBase
    {
        #region "--- Members ---"
        /// <summary>
        /// Every data property reads and writes this record directly; no separate copy is kept to
        /// restore earlier values.
        /// </summary>
        private WebSiteSurrogate _WebSite;
        private string _NewSiteAddress;

        #endregion "--- Members ---"

        #region "ctor ..."

        public WebSiteSettingViewModel(WebSiteSurrogate WebSite)
        {
            _WebSite = WebSite;
        }
        #endregion // "ctor ..."

        #region "Properties"

        public string Address
        {
            get { return _WebSite.Address; }
            // The value is stored before validation runs, so validation only adds or removes
            // errors and does not block the assignment. AllowedSubLinksExplain is raised as well
            // because its text embeds the address.
            set 
            {
                _WebSite.Address = value; 
                ValidateUrl(value);
                OnPropertyChanged("Address"); 
                OnPropertyChanged("AllowedSubLinksExplain");
            }
        }

        /// <summary>
        /// Visible only for allowed sites, where the NotSubLink choice applies; the Allowed setter
        /// raises this property's change so the view follows the flag.
        /// </summary>
        public Visibility NotSublinkVisibility
        {
            get
            {
                return Allowed ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string AllowedSubLinksExplain
        {
            get
            {
                // Chooses among three format strings: one when Allowed is false, and for allowed
                // sites one when NotSubLink is false and another when it is true. Each gets
                // URLUtility.FixUrl(Address) as its repeated {0} placeholder.
                return Allowed ? string.Format(!NotSubLink ? "{0} ve {0}/altlink, subdomain.{0} vs.. gibi alt bağlantılara izin verilecek ve içerik taraması gözardı edilecektir." : "{0} için girişe izin verilir ve içerik taraması gözardı edilir. Ancak {0}/altlink , subdomain.{0} vs. gibi adreslerde içerik taraması yapılır (ayrıca yasaklanmış veya izin verilmemişse).", URLUtility.FixUrl(Address)) : string.Format("{0} ve {0}/altlink, subdomain.{0} vs.. gibi alt bağlantılara yasaklanacaktır.", URLUtility.FixUrl(Address));
            }
        }

        public bool Allowed
        {
            get { return _WebSite.Allowed; }
            // NotSublinkVisibility is derived from this flag, so its change is raised too.
            set { _WebSite.Allowed = value; OnPropertyChanged("Allowed"); OnPropertyChanged("NotSublinkVisibility");}
        }

        public bool NotSubLink
        {
            // The record keeps NotSubLink as nullable; an unset value reads as false, and the
            // setter always stores a concrete value.
            get { return _WebSite.NotSubLink.HasValue?_WebSite.NotSubLink.Value: false; }
            set { _WebSite.NotSubLink = value; OnPropertyChanged("NotSubLink"); OnPropertyChanged("AllowedSubLinksExplain");}
        }

        public long ID
        {
            get
            {
                return _WebSite.ID;
            }
        }

        #endregion // "Properties"

        #region "Methods"
        public override void Save()
        {
            WebSiteRepository repo = new WebSiteRepository();

            // Normalizing before the write means the stored address is the FixUrl form, and the
            // normalized text is kept on the record. If normalization yields blank or whitespace
            // text, nothing is saved and no error is reported.
            String cleanUrl = URLUtility.FixUrl(_WebSite.Address);
            if (!String.IsNullOrWhiteSpace(cleanUrl))
            {
                _WebSite.Address = cleanUrl;
                repo.SaveWebSite(_WebSite);
            }
        }

        public override void Delete()
        {
            WebSiteRepository repo = new WebSiteRepository();
            repo.DeleteWebSite(_WebSite);
        }

        /// <summary>
        /// Validation has two stages. First, the regex must find a host anywhere in the text,
        /// case-insensitive and unanchored: either dot-separated labels of letters, digits and
        /// inner hyphens ending in a 2 to 63 letter suffix, or four dot-separated groups of one to
        /// three digits. Second, the repository's CheckWebsiteExist is asked about the address.
        /// </summary>
        private void ValidateUrl(string url)
        {
            if (Regex.IsMatch(url, @"(?<domain>((?=[a-z0-9-]{1,63}\.)[a-z0-9]+(-[a-z0-9]+)*\.)+[a-z]{2,63}|(?:[0-9]{1,3}\.){3}[0-9]{1,3})(?<file>/[-A-Z0-9+&@#/%=~_|!:,.;]*)?(?<parameters>\?[A-Z0-9+&@#/%=~_|!:,.;]*)?", RegexOptions.IgnoreCase))
            {
                try
                {
                    WebSiteRepository repo = new WebSiteRepository();
                    bool exist = false;
                    // This record's ID goes along with the address; a true result adds the second
                    // message.
                    exist = repo.CheckWebsiteExist(url, this.ID);
                    if (exist)
                    { 
                        AddError("Address", "Girdiğiniz adres veya adresi kapsayan bir adres zaten mevcut.", false);
                    }
                    else
                    {
                        // On success, both messages this method can add are removed, so an earlier
                        // failure does not stay attached after the address is corrected.
                        base.RemoveError("Address", "Lütfen geçerli bir url yazın.");
                        base.RemoveError("Address", "Girdiğiniz adres veya adresi kapsayan bir adres zaten mevcut.");
                    }
                }
                catch (Exception)
                {
                    // A failure in the repository lookup is reported with the same message as a
                    // regex mismatch.
                    AddError("Address", "Lütfen geçerli bir url yazın.", false);
                }
            }
            else
            {
                AddError("Address", "Lütfen geçerli bir url yazın.", false);
                
            }
        }
        #endregion "Methods"

    }
    #endregion //"WebSiteSetting"
}
