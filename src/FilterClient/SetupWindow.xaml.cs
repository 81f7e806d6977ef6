using CallaTec.Filter.Client.MVVMLibrary.ViewModels;
using System;
using System.Windows;

namespace CallaTec.Filter.Client
{
    /// <summary>
    /// The first-run form on FilterClientCore's SetupViewModel. After OK (SetupComplete has saved
    /// the settings) the client goes on to MainWindow; Cancel, with nothing set up, ends it.
    /// </summary>
    public partial class SetupWindow : Window
    {
        private SetupViewModel model;
        private bool setupComplete;

        public SetupWindow()
        {
            InitializeComponent();
            model = App._FilterCore.SetupModel;
            DataContext = model;
            model.SetupComplete += Model_SetupComplete;
            model.CloseWindow += Model_CloseWindow;
        }

        private void Model_SetupComplete(object sender, EventArgs e)
        {
            setupComplete = true;
        }

        private void Model_CloseWindow(object sender, EventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            model.SetupComplete -= Model_SetupComplete;
            model.CloseWindow -= Model_CloseWindow;
            base.OnClosed(e);
            if (setupComplete)
                new MainWindow();
            else
                Application.Current.Shutdown();
        }
    }
}
