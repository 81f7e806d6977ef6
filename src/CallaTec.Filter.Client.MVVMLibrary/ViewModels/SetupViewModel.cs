/*
 * SetupViewModel edits a ClientSetting in place during setup. The Port, MasaNo, ClientName and
 * ServerName string properties validate input, record errors through the validation base class,
 * and write parsed values straight into the shared clientSetting. Server discovery runs on a new
 * thread; it changes the button caption and disables the find command until it finishes.
 * OkayCommand is available only while the base reports IsValid, and it raises SetupComplete and
 * then CloseWindow, while CancelCommand raises only CloseWindow. Because edits reach the same
 * object immediately, cancelling does not undo them.
 */
using System;
using System.Threading;
using CallaTec.Filter.Client.MVVMLibrary.Models;
using CallaTec.MVVM;
using CallaTec.SocketLibrary.Common;

namespace CallaTec.Filter.Client.MVVMLibrary.ViewModels
{
    public class SetupViewModel : ViewModelBaseWithValidation
    {

        private RelayCommand _OkayCommad;
        private RelayCommand _CancelCommand;


        public event EventHandler CloseWindow;
        public event EventHandler SetupComplete;

        public ClientSetting clientSetting;
        /// <summary>
        /// Keeps a reference to the setting, not a copy. A blank ServerName starts a discovery at
        /// once, using the Port text as it stands.
        /// </summary>
        public SetupViewModel(ClientSetting clientSetting)
        {
            this.clientSetting = clientSetting;
            FindServerNotInProcess = true;
            FindServerButtonCaption = "Sunucuyu Bul";
            if (String.IsNullOrWhiteSpace(clientSetting.ServerName))
                OnFindServerCommand(null);
        }



        string _FindServerButtonCaption;
        public string FindServerButtonCaption
        {
            get => _FindServerButtonCaption;
            set
            {
                _FindServerButtonCaption = value;
                OnPropertyChanged("FindServerButtonCaption");
            }
        }

        bool _FindServerNotInProcess;
        public bool FindServerNotInProcess
        {
            get => _FindServerNotInProcess;
            set
            {
                _FindServerNotInProcess = value;
                OnPropertyChanged("FindServerNotInProcess");
            }
        }

        RelayCommand _FindServerCommand;
        /// <summary>
        /// Enabled through CanServerFindCommand only while no search is running, and both commands
        /// are re-queried before and after each search.
        /// </summary>
        public RelayCommand FindServerCommand
        {
            get
            {
                if (_FindServerCommand == null) _FindServerCommand = new RelayCommand(param =>
                {
                    OnFindServerCommand(param);
                }, param =>
                {
                    return CanServerFindCommand(param);
                });

                return _FindServerCommand;
            }
            set
            {
                _FindServerCommand = value;
                OnPropertyChanged("FindServerCommand");
            }
        }
        bool CanServerFindCommand(object param)
        {

            return FindServerNotInProcess;

        }
        /// <summary>
        /// Runs the whole search on a separate thread, so the blocking ServerFinder.find call does
        /// not hold up the caller. ServerName is cleared first, which also puts a ServerName error
        /// in place until a result arrives.
        /// </summary>
        void OnFindServerCommand(object param)
        {


            Thread t = new Thread(() =>
            {
                try
                {
                    FindServerNotInProcess = false;
                    FindServerButtonCaption = "Bekleyin..";
                    ServerName = "";
                    int port = 0;
                    // Unparseable text, or the 0 left by invalid input, falls back to 23456 and
                    // writes it back.
                    if (!Int32.TryParse(Port, out port) || port == 0)
                    {
                        port = 23456;
                        Port = "23456";
                    }
                    // Re-queried after FindServerNotInProcess turns false and ServerName is
                    // emptied, so the find command reports false and Okay re-evaluates with the
                    // new ServerName error.
                    OkayCommand.RaiseCanExecuteChanged();
                    FindServerCommand.RaiseCanExecuteChanged();
                    // The search targets the port after the configured one, so 23456 gives 23457.
                    // A blank result leaves ServerName empty and shows a message box.
                    string result = ServerFinder.find(port + 1);
                    if (!String.IsNullOrWhiteSpace(result))
                        ServerName = result;
                    else
                        System.Windows.MessageBox.Show("Sunucu bulunamadı, sunucunun çalışır durumda olduğundan emin olun!", "CallaTec Filter", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    FindServerButtonCaption = "Sunucuyu Bul";
                    OkayCommand.RaiseCanExecuteChanged();
                    FindServerCommand.RaiseCanExecuteChanged();
                    FindServerNotInProcess = true;
                }
                catch (Exception)
                {
                    // On any exception the controls are restored, but ServerName keeps whatever
                    // value it had when the failure happened.
                    FindServerNotInProcess = true;
                    FindServerButtonCaption = "Sunucuyu Bul";
                    OkayCommand.RaiseCanExecuteChanged();
                    FindServerCommand.RaiseCanExecuteChanged();
                }




            });
            t.Start();

        }
        /// <summary>
        /// Reads and writes clientSetting.Port. Any text outside 1..65535, such as "70000" or
        /// "abc", stores 0 and adds the Port error. A valid value is stored, and RemoveError is
        /// passed the same message text that AddError used.
        /// </summary>
        public string Port
        {
            get => clientSetting.Port.ToString();
            set
            {
                int val = 0;
                if (Int32.TryParse(value, out val))
                {
                    if (val < 1 || val > 65535)
                    {
                        AddError("Port", "Port alanına lütfen 1 ile 65535 arasında bir değer girin. Varsayılan port numarası 23456", false);
                        clientSetting.Port = 0;
                    }
                    else
                    {
                        RemoveError("Port", "Port alanına lütfen 1 ile 65535 arasında bir değer girin. Varsayılan port numarası 23456");
                        clientSetting.Port = val;
                    }
                }
                else
                {
                    clientSetting.Port = 0;
                    AddError("Port", "Port alanına lütfen 1 ile 65535 arasında bir değer girin. Varsayılan port numarası 23456", false);
                }
                OnPropertyChanged("Port");
            }
        }
        /// <summary>
        /// Only whole numbers above 0 are accepted; anything else stores 0 and adds the MasaNo
        /// error.
        /// </summary>
        public string MasaNo
        {
            get => clientSetting.MasaNo.ToString();
            set
            {
                int val = 0;
                if (Int32.TryParse(value.ToString(), out val) && val > 0)
                {
                    clientSetting.MasaNo = val;
                    RemoveError("MasaNo", "Masa Numarası bir rakamdan oluşmalı ve 0 dan büyük olmalıdır.");
                    // The name follows the table number only while it keeps the "Masa-" prefix,
                    // e.g. 7 gives "Masa-7". Custom names, and a missing one, are left alone.
                    if (ClientName != null && ClientName.StartsWith("Masa-"))
                    {
                        // Goes through the ClientName setter, so the new name is validated and its
                        // change is raised as well.
                        ClientName = "Masa-" + val.ToString();

                    }
                }
                else
                {
                    clientSetting.MasaNo = 0;
                    AddError("MasaNo", "Masa Numarası bir rakamdan oluşmalı ve 0 dan büyük olmalıdır.");
                }
                OnPropertyChanged("MasaNo");
            }
        }

        /// <summary>
        /// Stores any value, blank included; a null, empty or whitespace name only adds the
        /// ClientName error.
        /// </summary>
        public string ClientName
        {
            get => clientSetting.ClientName;
            set
            {
                clientSetting.ClientName = value;
                if (!String.IsNullOrWhiteSpace(value))
                {
                    RemoveError("ClientName", "Masaya bir ad vermelisiniz");
                }
                else
                {
                    AddError("ClientName", "Masaya bir ad vermelisiniz");
                }
                OnPropertyChanged("ClientName");
            }
        }

        /// <summary>
        /// Follows the ClientName pattern: the value is always stored, and a blank one, including
        /// the empty string set during discovery, adds the ServerName error.
        /// </summary>
        public string ServerName
        {
            get => clientSetting.ServerName;
            set
            {
                clientSetting.ServerName = value;

                if (!String.IsNullOrWhiteSpace(value))
                {
                    RemoveError("ServerName", "Bir sunucu adı veya adresi(IP) girmelisiniz.");
                }
                else
                {
                    AddError("ServerName", "Bir sunucu adı veya adresi(IP) girmelisiniz.");
                }
                OnPropertyChanged("ServerName");
            }
        }

        public RelayCommand OkayCommand
        {

            get
            {
                if (_OkayCommad == null) _OkayCommad = new RelayCommand(OnOkay, CanOkay);

                return _OkayCommad;
            }
            set
            {
                _OkayCommad = value;
                OnPropertyChanged("OkayCommand");
            }
        }
        /// <summary>
        /// Defers entirely to the base class's IsValid.
        /// </summary>
        bool CanOkay(object obj)
        {

            return IsValid;
        }

        /// <summary>
        /// SetupComplete is raised before CloseWindow, so its handlers run first; either event is
        /// skipped when it has no subscribers.
        /// </summary>
        void OnOkay(object obj)
        {



            SetupComplete?.Invoke(this, EventArgs.Empty);


            CloseWindow?.Invoke(this, EventArgs.Empty);
        }


        public RelayCommand CancelCommand
        {

            get
            {
                if (_CancelCommand == null) _CancelCommand = new RelayCommand(OnCancel);

                return _CancelCommand;
            }
            set
            {
                _CancelCommand = value;
                OnPropertyChanged("CancelCommand");
            }
        }

        /// <summary>
        /// Only raises CloseWindow; edits already written into clientSetting stay in place.
        /// </summary>
        void OnCancel(object obj)
        {
            CloseWindow?.Invoke(this, EventArgs.Empty);
        }
        private ClientSettingModel _ClientSettingModel;



        /// <summary>
        /// Set by the ClientSettingModel constructor to link back to that view model.
        /// </summary>
        public ClientSettingModel ClientSettingModel
        {
            get => _ClientSettingModel;
            set
            {
                _ClientSettingModel = value;
                OnPropertyChanged("ClientSettingModel");
            }
        }


    }
}
