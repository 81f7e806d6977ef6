/*
 * Adds three header settings to a toggle button: a background brush, a border brush and a style.
 * Each CLR property only wraps GetValue and SetValue on its registered dependency property, so
 * bindings, styles and templates can set these values too. Nothing in the class itself reads them.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CallaTec.WPFControls
{
    public class CustomToggleButton : ToggleButton
    {
        /// <summary>
        /// Both header brushes start transparent, so nothing shows behind or around the header
        /// until a caller sets them.
        /// </summary>
        public CustomToggleButton()
        {
            // These assignments are local values, and in WPF local values take precedence over
            // style setters, so a style cannot change these two brushes on this control.
            this.HeaderBackground = Brushes.Transparent;
            this.HeaderBorderBrush = Brushes.Transparent;
        }

        public Brush HeaderBorderBrush
        {
            get { return (Brush)GetValue(HeaderBorderBrushProperty); }
            set { SetValue(HeaderBorderBrushProperty, value); }
        }

        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        public Style HeaderStyle 
        {
            get { return (Style)GetValue(HeaderStyleProperty); }
            set { SetValue(HeaderStyleProperty, value); }
        }
        /// <summary>
        /// The registered defaults match the constructor: transparent brushes and no header style.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty =
                DependencyProperty.Register ("HeaderBackground",
                typeof (Brush),
                typeof (CustomToggleButton),
                new FrameworkPropertyMetadata (Brushes.Transparent));

        public static readonly DependencyProperty HeaderBorderBrushProperty =
                DependencyProperty.Register ("HeaderBorderBrush",
                typeof (Brush),
                typeof (CustomToggleButton),
                new FrameworkPropertyMetadata (Brushes.Transparent));

        /// <summary>
        /// The null default leaves the header with no style until one is set.
        /// </summary>
        public static readonly DependencyProperty HeaderStyleProperty =
                DependencyProperty.Register ("HeaderStyle",
                typeof (Style),
                typeof (CustomToggleButton), 
                new FrameworkPropertyMetadata (null));
    }
}
