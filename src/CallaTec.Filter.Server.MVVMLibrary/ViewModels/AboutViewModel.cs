/*
 * Shows application details for an About view and asks the user to confirm before raising a
 * licence-change event.
 */
using CallaTec.MVVM;
using System;
using System.Windows;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels
{
    public class AboutViewModel : CallaTec.MVVM.ViewModelBase
    {
        RelayCommand _ChangeLicence;
        public string Year { get; set; }
        public string LoadedAssemblies { get; set; }
        public string BuildDate { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// The command is created on first read, so bindings always get one; setting it replaces
        /// the command and notifies the view.
        /// </summary>
        public RelayCommand ChangeLicence { get { if (_ChangeLicence == null) { _ChangeLicence = new RelayCommand(OnChangeLicence); } return _ChangeLicence; } set { _ChangeLicence = value; OnPropertyChanged("ChangeLicence"); } }
        public event EventHandler ChangeLicenceEvent;

        private void OnChangeLicence(object obj)
        {
            // With no subscriber, nothing would act on the answer, so the dialog is skipped.
            if (ChangeLicenceEvent == null)
                return;
            var result = MessageBox.Show("Mevcut lisansınız bu bilgisayardan kaldırılacak ve yeni bir lisans girmeniz istenecek devam etmek istiyor musunuz?", "CallaTec Filter", MessageBoxButton.OKCancel);
            // Only OK raises the event; Cancel raises nothing.
            if (result == MessageBoxResult.OK)
            {
                ChangeLicenceEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public AboutViewModel()
        {
        }
    }
}
