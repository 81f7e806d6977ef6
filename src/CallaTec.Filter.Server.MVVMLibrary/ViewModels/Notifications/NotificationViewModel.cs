using System;
using System.Windows.Media.Imaging;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    /// <summary>
    /// One entry of the notification list: its text and icon, the detail shown when it is
    /// selected, and an optional inline detail. When the detail's operation completes, the entry
    /// asks the workspace to remove it (RemoveMe).
    /// </summary>
    public class NotificationViewModel : ViewModelBase
    {
        private bool _IsSelected;
        private ViewModelBase _InlineDetail;

        public event EventHandler Selected, RemoveMe;

        public NotificationViewModel(NotificationDetailsViewModelBase NotificationDetail, string Text, BitmapSource Icon)
        {
            this.NotificationDetail = NotificationDetail;
            this.Text = Text;
            this.Icon = Icon;
            // With a null detail, this entry never raises RemoveMe by itself.
            if (NotificationDetail != null)
                NotificationDetail.OperationComplate += NotificationDetail_OperationComplate;
        }

        public NotificationDetailsViewModelBase NotificationDetail { get; private set; }

        public string Text { get; private set; }

        public BitmapSource Icon { get; private set; }

        public ViewModelBase InlineDetail
        {
            get { return _InlineDetail; }
            set
            {
                _InlineDetail = value;
                OnPropertyChanged("InlineDetail");
            }
        }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                OnPropertyChanged("IsSelected");
                // Selected fires only when the entry becomes selected. Deselecting only notifies
                // the binding.
                if (value && Selected != null)
                    Selected(this, EventArgs.Empty);
            }
        }

        private void NotificationDetail_OperationComplate(object sender, EventArgs e)
        {
            if (RemoveMe != null)
                RemoveMe(this, EventArgs.Empty);
        }

        /// <summary>
        /// Drops all subscribers and unhooks from the detail, so the detail no longer refers to
        /// this entry. Call it when the entry leaves the list.
        /// </summary>
        public void ClearEvents()
        {
            Selected = null;
            RemoveMe = null;
            if (NotificationDetail != null)
                NotificationDetail.OperationComplate -= NotificationDetail_OperationComplate;
        }
    }
}
