using CallaTec.Filter.Server.MVVMLibrary.ViewModels;
using System;
using System.Windows;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// Shown alone while the server has no licence; activation restarts the program.
    /// </summary>
    public partial class LicenceWindow : Window
    {
        public LicenceWindow(LicenceActivationViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow += ViewModel_CloseWindow;
        }

        private void ViewModel_CloseWindow(object sender, EventArgs e)
        {
            Close();
        }
    }
}
