using CallaTec.Filter.Client.MVVMLibrary.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace CallaTec.Filter.Client
{
    /// <summary>
    /// The status window. It starts the filter, takes the device messages the removable-drive
    /// block needs and stays hidden behind the tray icon; opening it from the tray asks the client
    /// password first (LoginWindow).
    /// </summary>
    public partial class MainWindow : Window
    {
        public System.Windows.Forms.NotifyIcon notifyIcon;

        public MainWindow()
        {
            InitializeComponent();
            App.MainWindow = this;
            DataContext = new ClientSettingModel(App._FilterCore.SetupModel);
            // Set before the application shows its startup window, so this one starts hidden.
            Visibility = Visibility.Hidden;
            // A hidden top-level window still gets the device broadcasts once it has a handle.
            new WindowInteropHelper(this).EnsureHandle();
            SetNotifyIcon();
            App._FilterCore.Start();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(App._FilterCore.WndProc);
        }

        /// <summary>
        /// Creates the tray icon on the window's thread. If that fails (no tray yet) the icon stays
        /// null and App's trayTimer tries again.
        /// </summary>
        public void SetNotifyIcon()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    var icon = new System.Windows.Forms.NotifyIcon();
                    icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location);
                    icon.Text = "CallaTec Filter";
                    icon.Click += (sender, e) => new LoginWindow().Show();
                    icon.Visible = true;
                    notifyIcon = icon;
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Closing hides the window back into the tray; ExitCommand ends the program (a shutdown
        /// closes the window whatever this says).
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
