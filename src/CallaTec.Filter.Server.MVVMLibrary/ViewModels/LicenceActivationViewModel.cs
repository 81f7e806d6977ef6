/*
 * Backs a licence activation window. The user name and product key feed IsValid, which enables
 * ActivationCommand, and running that command raises ActivationRequest so a subscriber can do the
 * activation. CloseCommand raises CloseWindow and then shuts the application down.
 * FreeLicenceCommand runs on a background thread and disables itself meanwhile: it looks up the
 * public IP address, gzips, Base64-encodes and URL-encodes it, and opens a web page with that text
 * as its token.
 */
using CallaTec.Filter.Utilities;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Windows;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels
{
    public class LicenceActivationViewModel : ViewModelBaseWithValidation
    {
        private RelayCommand _ActivationCommand;
        private RelayCommand _CloseCommand;
        private string _ProductKey;
        private string _UserName;
        private RelayCommand _FreeLicenceCommand;
        /// <summary>
        /// True while a free-licence thread runs. CanFreeLicence reads it, so the command stays
        /// disabled until that thread ends, whether the browser opened or an error message was
        /// shown.
        /// </summary>
        private bool FreeLicenceCommandInUse;

        public LicenceActivationViewModel()
        {
        }

        public string UserName
        {
            get
            { return _UserName; }
            set { _UserName = value; }
        }

        public string ProductKey
        {
            get { return _ProductKey; }
            // Trimming lets a pasted key with surrounding spaces still match the pattern. A null
            // value stays null because of the ?. operator.
            set { _ProductKey = value?.Trim(); }
        }

        public RelayCommand FreeLicenceCommand
        {
            get
            {
                if (_FreeLicenceCommand == null)
                {
                    _FreeLicenceCommand = new RelayCommand(
                        param =>
                        {
                            OnFreeLicence(param);
                        },
                        param =>
                        {
                            return CanFreeLicence(param);
                        }
                        );
                }
                return _FreeLicenceCommand;
            }
            set { _FreeLicenceCommand = value; OnPropertyChanged("FreeLicenceCommand"); }
        }
        private bool CanFreeLicence(object param)
        {
            return !FreeLicenceCommandInUse;
        }

        private void OnFreeLicence(object param)
        {
            // The IP lookup and Process.Start run off the calling thread, so OnFreeLicence returns
            // at once.
            Thread t = new Thread(() =>
            {
                FreeLicenceCommandInUse = true;
                FreeLicenceCommand.RaiseCanExecuteChanged();
                try
                {
                    System.Diagnostics.Process.Start(string.Format("http://www.vendor.example/Products/FreeFilterFromApp?token={0}", GetPublicIP()));
                }
                catch
                {
                    MessageBox.Show("Internet bağlantınızın sorunsuz olduğundan emin olun..");
                }
                FreeLicenceCommandInUse = false;
                FreeLicenceCommand.RaiseCanExecuteChanged();
            });
            t.Start();
        }
        private string GetPublicIP()
        {
            GZip gZip = new GZip();
            string ipAddress = new StreamReader(WebRequest.Create("http://checkip.dyndns.org")
                .GetResponse().GetResponseStream()).ReadToEnd().Trim().Split(':')[1].Substring(1).Split('<')[0];

            // Compress yields bytes, which Base64 turns into text. UrlEncode then escapes '+', '/'
            // and '=' so the token survives in the query string.
            ipAddress = Convert.ToBase64String(gZip.Compress(ipAddress));

            return HttpUtility.UrlEncode(ipAddress);
        }


        public RelayCommand ActivationCommand
        {
            get
            {
                if (_ActivationCommand == null)
                {
                    _ActivationCommand = new RelayCommand(
                        param =>
                        {
                            OnActivation(param);
                        },
                        param =>
                        {
                            return CanActivation(param);
                        }
                        );
                }
                return _ActivationCommand;
            }
            set { _ActivationCommand = value; OnPropertyChanged("ActivationCommand"); }
        }

        private bool CanActivation(object param)
        {
            // The command is enabled only while IsValid holds.
            return IsValid;
        }

        private void OnActivation(object param)
        {
            // The view model does no activation itself. With no ActivationRequest subscriber, the
            // command does nothing.
            ActivationRequest?.Invoke(this, EventArgs.Empty);
        }

        public RelayCommand CloseCommand
        {
            get
            {
                if (_CloseCommand == null)
                {
                    _CloseCommand = new RelayCommand(
                        param =>
                        {
                            OnCloseCommnad(param);
                        }
                        );
                }
                return _CloseCommand;
            }
            set { _CloseCommand = value; OnPropertyChanged("CloseCommand"); }
        }

        private void OnCloseCommnad(object param)
        {
            CloseWindow?.Invoke(this, EventArgs.Empty);
            // Shutdown runs after the CloseWindow handlers, so closing this window ends the whole
            // application.
            Application.Current.Shutdown();
        }

        public override bool IsValid
        {
            get
            {
                // Length > 2 means at least three characters. UserName is not trimmed, so three
                // spaces pass.
                return CheckProductKeyPattern() && UserName != null && UserName.Length > 2;
            }
        }

        private bool CheckProductKeyPattern()
        {
            bool ret = false;
            try
            {
                // If the regex call throws, the empty catch leaves ret false, so the key counts as
                // invalid.
                if (ProductKey != null)
                {
                    // The pattern has no anchors, so five dash-separated groups of four characters
                    // anywhere in the key are enough. IgnoreCase also lets lowercase letters
                    // match.
                    ret = System.Text.RegularExpressions.Regex.IsMatch(ProductKey, "[A-Z|0-9]{4}-[A-Z|0-9]{4}-[A-Z|0-9]{4}-[A-Z|0-9]{4}-[A-Z|0-9]{4}", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
            }
            catch
            {
            }
            return ret;
        }

        public event EventHandler ActivationRequest;
        public event EventHandler CloseWindow;
    }
}
