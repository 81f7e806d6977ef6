/*
 * Code-behind for the web site list: it links a layout handler on the list box to the presence of
 * a data context, and can scroll to an index and mark that site as selected.
 */
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CallaTec.Filter.Server.MVVMLibrary.Views.Settings
{
    /// <summary>
    /// Interaction logic for WebSiteSettingListView.xaml
    /// </summary>
    public partial class WebSiteSettingListView : UserControl
    {
        public WebSiteSettingListView()
        {
            InitializeComponent();

            this.DataContextChanged += WebSiteSettingListView_DataContextChanged;
        }

        private void LstBox_LayoutUpdated(object sender, EventArgs e)
        {
        }

        private void WebSiteSettingListView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching before attaching keeps a single subscription when one context replaces
            // another.
            if (e.OldValue != null)
            {
                lstBox.LayoutUpdated -= LstBox_LayoutUpdated;
            }
            if (e.NewValue != null)
            {
                lstBox.LayoutUpdated += LstBox_LayoutUpdated;
            }
        }

        private void Model_SelectionChanged(object sender, int e)
        {
            // Takes the first child of the list box's first visual child as its scroll viewer; if
            // that is not a ScrollViewer, the cast gives null and nothing happens.
            ScrollViewer scrollViewer = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(lstBox, 0), 0) as ScrollViewer;
            if (scrollViewer != null)
            {
                // The same value e is used as the scroll offset and as the index into WebSites,
                // with the data context cast to WebSiteSettingsWorkspaceViewModel.
                scrollViewer.ScrollToVerticalOffset(e);
                (this.DataContext as WebSiteSettingsWorkspaceViewModel).WebSites[e].IsSelected = true;
            }
        }


    }
}
