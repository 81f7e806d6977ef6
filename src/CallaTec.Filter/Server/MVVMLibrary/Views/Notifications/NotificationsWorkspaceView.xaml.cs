using System.Windows.Controls;

namespace CallaTec.Filter.Server.MVVMLibrary.Views.Notifications
{
    /// <summary>
    /// The notification popup's content; its DataContext is the NotificationsWorkspaceViewModel.
    /// </summary>
    public partial class NotificationsWorkspaceView : UserControl
    {
        public NotificationsWorkspaceView()
        {
            InitializeComponent();
        }
    }
}
