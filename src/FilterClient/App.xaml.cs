/*
 * Starts the filter client and owns the state shared across its windows. It launches a background
 * guard thread, routes logged exceptions to a text-file logger, points native DLL loading at a
 * folder that matches the process bitness, then creates the single FilterClientCore that other
 * windows reach through App. It also shows a hidden message window and starts a timer that retries
 * the tray icon. When the core asks for setup, it switches the startup window. When the core
 * signals an override or overflow, it brings the main window forward, and on exit it stops the
 * core and removes the tray icon.
 */
using CallaTec.Filter.Client.Core;
using System;
using System.Reflection;
using System.IO;
using System.Windows;
using Utilities;
using System.Threading;
using CallaTec.Filter.Utilities;

namespace CallaTec.Filter.Client
{
    public partial class App : Application
    {

        /// <summary>
        /// Shared with other windows; LoginWindow reads the setup model and the main window through
        /// these static fields.
        /// </summary>
        public static FilterClientCore _FilterCore = null;
        public static MainWindow MainWindow = null;
        public static global::Utilities.ExceptionLogger exceptionLogger = new global::Utilities.ExceptionLogger();
        private Timer trayTimer = null;
        protected override void OnStartup(StartupEventArgs e)
        {
            new Thread(GuardThread.FindOrLaunchGuard) { IsBackground = true }.Start();
            exceptionLogger.NotificationType = global::Utilities.NotificationType.ExtLogger;
            var fileLogger = new TextFileLogger();
            exceptionLogger.AddLogger(fileLogger);
            // IntPtr.Size is 8 only in a 64-bit process, so a 64-bit run loads from Native\X64 and
            // a 32-bit run from Native\X86 next to the executable.
            var nativeDir = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Native");
            if (IntPtr.Size == 8)
            {
                nativeDir = Path.Combine(nativeDir, "X64");
            }
            else
            {
                nativeDir = Path.Combine(nativeDir, "X86");
            }
            if (Computer.IsCore() == false)
            {
                // * Bu metot sayesinde, windows path i kontrol edilmeden, Native klasöründeki dll ler okunur. 
                // * Bu sayede aynı dosya tüm platformlarda hatasız çalışır.
                Computer.SetDllDirectory(nativeDir);
            }
            _FilterCore = new FilterClientCore();
            // Error forwarding can only be wired here, because the core must exist first; errors
            // logged before this line are not forwarded.
            fileLogger.ExtErrorLog = _FilterCore.ErrorSender;
            _FilterCore.OnOverrideOrExceeded += _FilterCore_OnOverrideOrExceeded;
            // This window receives the shutdown message, so it has to exist for the whole run.
            new MessageWindow().Show();
            // Tries the tray icon again every five seconds while MainWindow has none.
            trayTimer = new Timer(trayTimerCallback, null, 5000, 5000);
            if (_FilterCore.SetupRequering)
            {
                // Setting this before base.OnStartup lets WPF open the setup window in place of
                // the default start window.
                Application.Current.StartupUri = new Uri("SetupWindow.xaml", UriKind.Relative);
            }
            base.OnStartup(e);
        }

        private void trayTimerCallback(Object state)
        {
            if (MainWindow != null && MainWindow.notifyIcon == null)
            {
                MainWindow.SetNotifyIcon();
            }
        }

        void _FilterCore_OnOverrideOrExceeded(object sender, EventArgs e)
        {
            if (MainWindow != null)
            {
                // The core event may arrive off the UI thread, so window changes are marshalled to
                // the dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    MainWindow.WindowState = WindowState.Normal;
                    MainWindow.Visibility = Visibility.Visible;
                    try
                    {
                        // A failing Activate is ignored so the warning box is still shown.
                        MainWindow.Activate();
                    }
                    catch
                    {

                    }
                    MessageBox.Show("Bu istemci, istemci sayınızı aştı veya bu istemci numarası ile başka bir istemci bağlı. Lütfen masa numaralarını kontrol ediniz...");
                }));
            }
        }
        
		protected override void OnExit(ExitEventArgs e)
        {
            _FilterCore.Stop();
            try
            {
                // A null MainWindow throws inside this try and is ignored, so exit goes on after
                // the core has stopped.
                MainWindow.notifyIcon?.Dispose();
            }
            catch 
            {
                
            }
            base.OnExit(e);
        }
    }
}
