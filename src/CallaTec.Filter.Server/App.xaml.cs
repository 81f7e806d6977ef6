using CallaTec.Filter.Server.Core;
using CallaTec.Filter.Server.MVVMLibrary.Controllers;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// The server console's start: one instance, the URL lists, then FilterServerCore (which
    /// creates the database when absent); the licence window without a licence, else the password
    /// and the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // A running console is brought to the front through its CCFMessageWindow.
            if (FilterServerCore.CheckAnotherInstance(true))
            {
                Shutdown();
                return;
            }
            new CCFMessageWindow().Create();

            WindowController.Windows.Add(new WindowItem() { Name = "SettingsWindow", WindowType = typeof(SettingsWindow) });
            WindowController.Windows.Add(new WindowItem() { Name = "AboutWindow", WindowType = typeof(AboutWindow) });
            WindowController.Windows.Add(new WindowItem() { Name = "PasswordWindow", WindowType = typeof(PasswordWindow) });
            WindowController.Windows.Add(new WindowItem() { Name = "ExcludedProcessWindow", WindowType = typeof(ExcludedProcessWindow) });

            FilterServerCore.init();
            new FilterServerCore();
            FilterServerCore.RestartRequest = Restart;

            if (FilterServerCore.AModel())
            {
                MainWindow = new LicenceWindow(FilterServerCore.ActivationModel);
                MainWindow.Show();
                return;
            }

            if (!FilterServerCore.ServerModel.GeneralSettings.DontAskPassword)
            {
                bool passed = false;
                var passwordViewModel = new PasswordViewModel(ok =>
                {
                    passed = ok;
                    Windows.OfType<PasswordWindow>().FirstOrDefault()?.Close();
                });
                WindowController.OpenWindow("PasswordWindow", passwordViewModel, true);
                if (!passed)
                {
                    Shutdown();
                    return;
                }
            }

            FilterServerCore.StartListener();
            MainWindow = new MainWindow() { DataContext = FilterServerCore.DataContext };
            FilterServerCore.ServerModel.MainWindow = MainWindow;
            MainWindow.Show();
        }

        /// <summary>
        /// Activation, a licence change and the hub ask for this from any thread: the instance
        /// lets go of its mutex, starts a new one and ends.
        /// </summary>
        private void Restart()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FilterServerCore.Stop();
                Process.Start(Assembly.GetEntryAssembly().Location);
                Shutdown();
            }));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            FilterServerCore.Stop();
            base.OnExit(e);
        }
    }
}
