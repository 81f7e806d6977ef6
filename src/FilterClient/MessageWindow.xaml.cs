/*
 * Turns a WPF window into a message-only window that is never shown. It listens for one private
 * message and shuts the application down when that message arrives.
 */
using System;
using CallaTec.Filter.Client.Core;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace CallaTec.Filter.Client
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow()
        {
            InitializeComponent();
        }

        #region SetPalbeleBrowserParent

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as HwndSource;
            // The hook is added before reparenting so no message to the handle is missed.
            source.AddHook(WndProc);
            SetParent(source.Handle, new IntPtr(-3)/*HWND_MESSAGE*/);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg,
            IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Both wParam 0xCDCD and lParam 0xEFEF must match; any other message falls through
            // unhandled with a zero result.
            if (msg == FilterClientCore.WM_MY_MSG && wParam.ToInt32() == 0xCDCD && lParam.ToInt32() == 0xEFEF)
            {
                handled = true;
                // Shutdown raises the Exit event, so App.OnExit still stops the core and disposes
                // the tray icon.
                Application.Current.Shutdown(0);
            }
            return IntPtr.Zero;
        }
        #endregion SetPalbeleBrowserParent
    }
}
