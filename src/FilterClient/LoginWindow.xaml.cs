/*
 * Password prompt that hashes the typed password with MD5 and compares it to the client password
 * stored in the core's setup model; a match shows the main window.
 */
using System.Windows;
using System.Windows.Controls;
using CallaTec.Filter.Utilities;

namespace CallaTec.Filter.Client
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Counts wrong passwords entered in this dialog instance.
        /// </summary>
        private int tryCount = 0;
        public LoginWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (txtPassword.Password.ToMD5() == App._FilterCore.SetupModel.clientSetting.ClientPassword)
            {
                App.MainWindow.Visibility = Visibility.Visible;
                this.Close();
            }
            else
            {
                // The first four failures hide the main window and keep the dialog open; the fifth
                // (tryCount == 4) closes the dialog and leaves the main window hidden.
                if (tryCount < 4)
                {
                    App.MainWindow.Visibility = Visibility.Hidden;
                    tryCount++;
                }
                else
                {
                    this.Close();
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
