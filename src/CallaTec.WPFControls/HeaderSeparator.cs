/*
 * Defines a lookless control that holds one string Header and draws nothing itself; its look comes
 * from a default style keyed to the HeaderSeparator type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CallaTec.WPFControls
{
    public class HeaderSeparator : Control
    {
        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set { SetValue(HeaderProperty, value); }
        }
        public static DependencyProperty HeaderProperty;

        static HeaderSeparator()
        {
            // Registered without metadata, so Header defaults to null and its changes run no
            // callback.
            HeaderProperty = DependencyProperty.Register("Header",  typeof(string), typeof(HeaderSeparator));
            
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HeaderSeparator), new FrameworkPropertyMetadata(typeof(HeaderSeparator)));
        }
       
    }
}
