using CallaTec.Filter.Server.MVVMLibrary.Resources;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels;
using CallaTec.MVVM;
using System;
using System.Windows;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// WindowController's "ExcludedProcessWindow"; its view model outlives the window, so the
    /// window lets go of CloseWindow when it closes.
    /// </summary>
    public partial class ExcludedProcessWindow : Window
    {
        private readonly ExcludedProgressViewModel model;

        public ExcludedProcessWindow(ViewModelBase viewModel)
        {
            InitializeComponent();
            Title = WindowTitles.ExcludedProcessWindow;
            model = (ExcludedProgressViewModel)viewModel;
            DataContext = model;
            model.CloseWindow += Model_CloseWindow;
            Closed += (s, e) => model.CloseWindow -= Model_CloseWindow;
        }

        private void Model_CloseWindow(object sender, EventArgs e)
        {
            Close();
        }
    }
}
