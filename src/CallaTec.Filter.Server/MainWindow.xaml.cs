using System.Windows;

namespace CallaTec.Filter.Server
{
    /// <summary>
    /// The console's main window: the menu commands and the pages of ServerWorkspaceModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
