using CallaTec.Filter.Server.Core;
using System;
using System.Windows;
using System.Windows.Interop;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// Hidden top-level window that FilterServerCore.CheckAnotherInstance of a second instance
    /// finds by its title and posts WM_MY_MSG to: it brings this console's window to the front.
    /// </summary>
    public partial class CCFMessageWindow : Window
    {
        public CCFMessageWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates the window's handle without showing it.
        /// </summary>
        public void Create()
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle()).AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == FilterServerCore.WM_MY_MSG && wParam.ToInt32() == 0xCDED && lParam.ToInt32() == 0xEFEF)
            {
                handled = true;
                var window = Application.Current.MainWindow;
                if (window != null && window != this)
                {
                    window.Show();
                    if (window.WindowState == WindowState.Minimized)
                        window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            }
            return IntPtr.Zero;
        }
    }
}
