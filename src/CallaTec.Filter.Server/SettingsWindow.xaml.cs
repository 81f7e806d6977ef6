using CallaTec.Filter.Server.MVVMLibrary.Resources;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using CallaTec.MVVM;
using System;
using System.ComponentModel;
using System.Windows;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// WindowController's "SettingsWindow". OK and Cancel close it through CloseWindow; closing it
    /// otherwise asks the tree (ClosingCommand) and then cancels the changes.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly SettingsWorkspaceViewModel model;
        private readonly SettingsTreeviewViewModel tree;
        private bool closing;

        public SettingsWindow(ViewModelBase viewModel)
        {
            InitializeComponent();
            Title = WindowTitles.SettingsWindow;
            model = (SettingsWorkspaceViewModel)viewModel;
            // OkCommand and CancelCommand need the tree built before they are first asked.
            tree = model.SettingsTreeViewViewModel;
            DataContext = model;
            model.CloseWindow += Model_CloseWindow;
            Closing += SettingsWindow_Closing;
        }

        private void Model_CloseWindow(object sender, EventArgs e)
        {
            if (!closing)
            {
                closing = true;
                Close();
            }
        }

        private void SettingsWindow_Closing(object sender, CancelEventArgs e)
        {
            if (closing)
                return;
            if (!tree.ClosingCommand.CanExecute(null))
            {
                e.Cancel = true;
                tree.CloseFailCommand.Execute(null);
                return;
            }
            tree.ClosingCommand.Execute(null);
            closing = true;
            model.CancelCommand.Execute(null);
        }
    }
}
