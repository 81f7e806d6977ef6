/*
 * Builds the control's XAML-defined content, then asks for keyboard focus on txtPass when
 * constructed.
 */
using System.Windows.Controls;

namespace CallaTec.Filter.Server.MVVMLibrary.Views
{
    /// <summary>
    /// Interaction logic for PasswordView.xaml
    /// </summary>
    public partial class PasswordView : UserControl
    {
        public PasswordView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which assigns txtPass; before that call the field
            // is still null.
            txtPass.Focus();
        }
    }
}
