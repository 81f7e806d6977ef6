/*
 * Opens WPF windows by name from the Windows registry, building each one through reflection on the
 * type its entry holds. For the four names handled in the switch, at most one instance per kind is
 * kept in a static field. A repeat request activates that instance rather than creating another,
 * and its Closed handler clears the field so the next request builds a fresh window. Once a window
 * is chosen, the method optionally sets its owner and then shows it, modally or not. The registry
 * must hold an entry for a name before that name is opened.
 */
using CallaTec.Filter.Models;
using CallaTec.Filter.Server.MVVMLibrary.Resources;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using CallaTec.Filter.Server.MVVMLibrary.Views;
using CallaTec.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CallaTec.Filter.Server.MVVMLibrary.Controllers
{
    public static class WindowController
    {
        #region Other Windows
        /// <summary>
        /// Each field holds the open instance of one window kind, or null when none is open.
        /// OpenWindow sets it, and the matching Closed handler resets it.
        /// </summary>
        static Window SettingsWindow;
        static Window AboutWindow;
        static Window PasswordWindow;
        static Window ProcessRecommendWindow;
        #endregion
        #region Windows
        /// <summary>
        /// OpenWindow searches this list by name, and each entry supplies the window type to
        /// construct.
        /// </summary>
        public static List<WindowItem> Windows { get; set; }
        #endregion
        #region Constructor
        static WindowController()
        {
            // Runs before any static member is used, so callers can add entries without creating
            // the list.
            Windows = new List<WindowItem>();
        }
        #endregion
        #region Methods
        #region Open Window
        /// <summary>
        /// The overloads chain down to the four-argument form, defaulting to no view model, a
        /// non-modal window and no owner.
        /// </summary>
        public static Window OpenWindow(string WindowName)
        {
            return OpenWindow(WindowName, null);
        }
        public static Window OpenWindow(string WindowName, ViewModelBase viewModel)
        {
            return OpenWindow(WindowName, viewModel, false);
        }
        public static Window OpenWindow(string WindowName, ViewModelBase viewModel, bool dialog)
        {
            return OpenWindow(WindowName, viewModel, dialog, null);
        }
        public static Window OpenWindow(string WindowName, ViewModelBase viewModel, bool dialog, Window Owner)
        {
            // Uses ordinal, case-sensitive name equality. Take(1) keeps SingleOrDefault from
            // throwing when several entries share a name, so the first match wins.
            var targetWindow = Windows.Where(c => c.Name == WindowName).Take(1).SingleOrDefault();
            Window window = null;
            // With a view model, the type needs a public constructor taking exactly ViewModelBase;
            // without one, it needs a public parameterless constructor.
            var windowConstructor = viewModel == null ? targetWindow.WindowType.GetConstructor(Type.EmptyTypes) :  targetWindow.WindowType.GetConstructor(new Type[] { typeof(ViewModelBase)});
            // Cases compare against nameof results, so WindowName must equal the resource property
            // name, for example "SettingsWindow".
            switch (WindowName)
            {
                case nameof(Resources.WindowTitles.SettingsWindow):
                    if (SettingsWindow != null)
                    {
                        // Reusing the open instance ignores the viewModel passed on this call.
                        window = SettingsWindow;
                        window.Activate();
                        break;
                    }
                    window = (Window)windowConstructor.Invoke(viewModel == null ? new object[] { } : new object[] { viewModel });
                    SettingsWindow = window;
                    // Subscribing here lets the handler null the field once the user closes the
                    // window.
                    window.Closed += SettingsWindow_Closed;
                    break;
                case nameof(Resources.WindowTitles.AboutWindow):
                    if (AboutWindow != null)
                    {
                        window = AboutWindow;
                        window.Activate();
                        break;
                    }
                    window = (Window)windowConstructor.Invoke(viewModel == null ? new object[] { } : new object[] { viewModel });
                    AboutWindow = window;
                    window.Closed += AboutWindow_Closed;
                    break;
                case nameof(Resources.WindowTitles.PasswordWindow):
                    if (PasswordWindow != null)
                    {
                        window = PasswordWindow;
                        window.Activate();
                        break;
                    }
                    window = (Window)windowConstructor.Invoke(viewModel == null ? new object[] { } : new object[] { viewModel });
                    PasswordWindow = window;
                    window.Closed += PasswordWindow_Closed;
                    break;
                // Requests under this name are tracked in the ProcessRecommendWindow field.
                case nameof(Resources.WindowTitles.ExcludedProcessWindow):
                    if (ProcessRecommendWindow != null)
                    {
                        window = ProcessRecommendWindow;
                        window.Activate();
                        break;
                    }
                    window = (Window)windowConstructor.Invoke(viewModel == null ? new object[] { } : new object[] { viewModel });
                    ProcessRecommendWindow = window;
                    window.Closed += ProcessRecommendWindow_Closed;
                    break;
                default:
                    break;
            }
            if(Owner != null)
            {
                // The owner is set before Show or ShowDialog, so it is in effect when the window
                // appears.
                window.Owner = Owner;
            }
            if (dialog)
            {
                // ShowDialog blocks until the window closes, so in dialog mode the caller receives
                // an already closed window.
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
            return window;
        }




        #endregion
        #endregion

        #region Events
        public delegate void WindowClosed(object sender, EventArgs e);
        private static void ProcessRecommendWindow_Closed(object sender, EventArgs e)
        {
            ProcessRecommendWindow = null;
        }
        private static void AboutWindow_Closed(object sender, EventArgs e)
        {
            AboutWindow = null;
        }
        private static void PasswordWindow_Closed(object sender, EventArgs e)
        {
            PasswordWindow = null;
        }
        private static void SettingsWindow_Closed(object sender, EventArgs e)
        {
            SettingsWindow = null;
        }
        #endregion

    }
}
