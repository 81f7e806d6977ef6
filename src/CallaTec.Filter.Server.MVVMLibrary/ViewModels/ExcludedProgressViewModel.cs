/*
 * Backs a small window where the user names a process. The recommend command passes that name to
 * the owner's callback and then raises the close event; the close command only raises the close
 * event.
 */
using CallaTec.MVVM;
using System;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels
{
    public class ExcludedProgressViewModel : CallaTec.MVVM.ViewModelBase
    {
        RelayCommand _CloseCommand;
        public string ProcessName { get; set; }
        public event EventHandler CloseWindow;
        /// <summary>
        /// Callback set by the owner; if it is null, recommending only clears the name and closes.
        /// </summary>
        public Action<string> RecommendProcess;
        RelayCommand _RecommendCommand;

        public RelayCommand CloseCommand { get { if (_CloseCommand == null) { _CloseCommand = new RelayCommand(param => OnCloseCommnad(param)); } return _CloseCommand; } set { _CloseCommand = value; OnPropertyChanged("CloseCommand"); } }

        private void OnCloseCommnad(object param)
        {
            CloseWindow?.Invoke(this, EventArgs.Empty);
        }
        public RelayCommand RecommendCommand { get { if (_RecommendCommand == null) { _RecommendCommand = new RelayCommand(param => OnRecommend(param), param => CanRecommand(param)); } return _RecommendCommand; } set { _RecommendCommand = value; OnPropertyChanged("RecommendCommand"); } }

        private bool CanRecommand(object param)
        {
            // The name must be at least three characters and not only whitespace: "ab" fails,
            // "abc" passes.
            return !string.IsNullOrWhiteSpace(ProcessName) && ProcessName.Length > 2;
        }

        private void OnRecommend(object param)
        {
            RecommendProcess?.Invoke(ProcessName);
            // Cleared after the callback has received the name, so this check fails until a new
            // name is entered.
            ProcessName = "";
            CloseWindow?.Invoke(this, EventArgs.Empty);
        }
    }
}
