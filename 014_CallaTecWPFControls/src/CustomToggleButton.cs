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
            this.HeaderBackground = Brushes.Transparent;
            this.HeaderBorderBrush = Brushes.Transparent;
        }

        public Brush HeaderBorderBrush
        {
            get;set;
        }

        public Brush HeaderBackground
        {
            get;set;
        }

        public Style HeaderStyle 
        {
            get;set;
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

        public static readonly DependencyProperty HeaderStyleProperty =
                DependencyProperty.Register ("HeaderStyle",
                typeof (Style),
                typeof (CustomToggleButton), 
                new FrameworkPropertyMetadata (null));
    }
}
