using CallaTec.Filter.Server.MVVMLibrary.Resources;
using CallaTec.MVVM;
using System.Windows;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// WindowController's "AboutWindow" on an AboutViewModel.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(ViewModelBase viewModel)
        {
            InitializeComponent();
            Title = WindowTitles.AboutWindow;
            DataContext = viewModel;
        }
    }
}
