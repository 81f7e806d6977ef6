/*
 * Backs a client status view: it links itself to a SetupViewModel, exposes a command that shuts
 * down the WPF application, and turns the Connected flag into a green or red brush and a matching
 * caption.
 */
using CallaTec.MVVM;
using System.Windows;
using System.Windows.Media;

namespace CallaTec.Filter.Client.MVVMLibrary.ViewModels
{
    public class ClientSettingModel : ViewModelBase
    {
        private SetupViewModel _SetupModel;
        /// <summary>
        /// Sets up a two-way link: after construction, the SetupViewModel's ClientSettingModel
        /// points back at this instance.
        /// </summary>
        public ClientSettingModel(SetupViewModel setupModel)
        {
            this.SetupModel = setupModel;
            this.SetupModel.ClientSettingModel = this;

        }
        public SetupViewModel SetupModel
        {
            get => _SetupModel;
            set
            {
                _SetupModel = value;
                OnPropertyChanged("SetupModel");
            }
        }

        private RelayCommand _ExitCommand;

        public RelayCommand ExitCommand
        {
            get
            {
                if (_ExitCommand == null) _ExitCommand = new RelayCommand(OnExit);
                return _ExitCommand;
            }
            set
            {
                _ExitCommand = value;
                OnPropertyChanged("ExitCommand");
            }
        }
        /// <summary>
        /// Switches the current Application to explicit shutdown mode and then calls Shutdown on
        /// it.
        /// </summary>
        void OnExit(object obj)
        {
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            System.Windows.Application.Current.Shutdown();
        }

        string _Status;
        public string Status
        {
            get => _Status;
            set
            {
                _Status = value;
                OnPropertyChanged("Status");
            }
        }
        public System.Windows.Visibility ExitVisible => System.Windows.Visibility.Visible;
        bool _Connected;
        public bool Connected
        {
            get => _Connected;
            // Raises notifications for the two derived properties only, not for Connected itself.
            set
            {
                _Connected = value;
                OnPropertyChanged("ConnectedColor");
                OnPropertyChanged("ConnectedText");
            }
        }
        public Brush ConnectedColor => Connected == true ? Brushes.Green : Brushes.Red;

        public string ConnectedText => Connected == true ? "Bağlı" : "Bağlı Değil";
    }

}
