using CallaTec.Filter.Server.MVVMLibrary.Resources;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels;
using CallaTec.MVVM;
using System.Windows;
using System.Windows.Controls;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// WindowController's "PasswordWindow": hosts PasswordView and hands its txtPass password to
    /// PasswordViewModel.Password, since a PasswordBox cannot be bound.
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public PasswordWindow(ViewModelBase viewModel)
        {
            InitializeComponent();
            Title = WindowTitles.PasswordWindow;
            DataContext = viewModel;
        }

        private void PasswordView_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((PasswordViewModel)DataContext).Password = ((PasswordBox)e.OriginalSource).Password;
        }
    }
}
