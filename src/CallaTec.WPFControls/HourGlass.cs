/*
 * Drives an hourglass animation from a 0 to 100 Percent by holding two storyboards paused at the
 * second that matches the value. OnApplyTemplate looks up both storyboards as resources, starts
 * them as controllable on the template part "vb" and seeks them to the last recorded percent.
 * After that, each Percent change resumes, seeks and re-pauses them in the change callback. The
 * percent field carries a value set before any template exists into OnApplyTemplate. StreamVisible
 * is hidden at exactly 0 or 100 and visible in between.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CallaTec.WPFControls
{
    public class HourGlass : Control
    {
       /// <summary>
       /// Set by OnApplyTemplate; while either is null, PercentPropertyChanged only records the
       /// value.
       /// </summary>
       public Storyboard dolumsb;
        public Storyboard bosalmasb;

        /// <summary>
        /// Copy of Percent written by the change callback and read by OnApplyTemplate to seek a new
        /// template to the current value.
        /// </summary>
        public int percent;

        public Visibility StreamVisible
        {
            get => (Visibility)GetValue(StreamVisibleProperty);
            set { SetValue(StreamVisibleProperty, value); }
        }
        public static DependencyProperty StreamVisibleProperty;

        public Brush Color
        {
            get => (Brush)GetValue(ColorProperty);
            set { SetValue(ColorProperty, value); }
        }
        public static DependencyProperty ColorProperty;

        public Brush LabelColor
        {
            get => (Brush)GetValue(LabelColorProperty);
            set { SetValue(LabelColorProperty, value); }
        }
        public static DependencyProperty LabelColorProperty;

        public string RemainingTime
        {
            get => (string)GetValue(RemainingTimeProperty);
            set { SetValue(RemainingTimeProperty, value); }
        }
        public static DependencyProperty RemainingTimeProperty;

        public int Percent
        {
            get => (int)GetValue(PercentProperty);
            // This rule runs only through the CLR setter; bindings and direct SetValue calls skip
            // it, so PercentPropertyChanged repeats the same check.
            set { 
                if(value == 100 || value == 0) { StreamVisible = System.Windows.Visibility.Hidden; }
                else { StreamVisible = System.Windows.Visibility.Visible; }
                SetValue(PercentProperty, value); }
        }
        public static DependencyProperty PercentProperty;
        
        static HourGlass()
        {
            // WPF raises no change callback for the default 0, so percent also starts at 0 and a
            // new template seeks to the start.
            PercentProperty = DependencyProperty.Register("Percent", typeof(int), typeof(HourGlass), new FrameworkPropertyMetadata(0, PercentPropertyChanged));

            RemainingTimeProperty = DependencyProperty.Register("RemainingTime", typeof(string), typeof(HourGlass), new FrameworkPropertyMetadata("00:00"));

            LabelColorProperty = DependencyProperty.Register("LabelColor", typeof(Brush), typeof(HourGlass), new FrameworkPropertyMetadata(Brushes.Black));

            ColorProperty = DependencyProperty.Register("Color", typeof(Brush), typeof(HourGlass), new FrameworkPropertyMetadata(Brushes.Green));

            StreamVisibleProperty = DependencyProperty.Register("StreamVisible", typeof(Visibility), typeof(HourGlass), new FrameworkPropertyMetadata(Visibility.Hidden));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(HourGlass), new FrameworkPropertyMetadata(typeof(HourGlass)));
        }

        /// <summary>
        /// Seeks both storyboards to value seconds from their start, so Percent 40 shows the frame
        /// at 0:00:40. A value outside 0 to 100 is still stored in Percent and percent, but the
        /// animation stays where it was.
        /// </summary>
        private static void PercentPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var value = (int)args.NewValue;
            var control = (HourGlass)sender;
            control.percent = value;

            var dolum_sb = control.dolumsb;
            var bosalma_sb = control.bosalmasb;

            if (bosalma_sb != null && dolum_sb != null)
            {
               if(value <= 100 && value >= 0)
                {
                    if(value == 100 || value == 0) { control.StreamVisible = System.Windows.Visibility.Hidden; }
                    else { control.StreamVisible = System.Windows.Visibility.Visible; }

                    bosalma_sb.Resume((FrameworkElement)control.GetTemplateChild("vb"));
                    bosalma_sb.Seek((FrameworkElement)control.GetTemplateChild("vb"), new TimeSpan(0, 0, value), TimeSeekOrigin.BeginTime);
                    bosalma_sb.Pause((FrameworkElement)control.GetTemplateChild("vb"));

                    dolum_sb.Resume((FrameworkElement)control.GetTemplateChild("vb"));
                    dolum_sb.Seek((FrameworkElement)control.GetTemplateChild("vb"), new TimeSpan(0, 0, value), TimeSeekOrigin.BeginTime);
                    dolum_sb.Pause((FrameworkElement)control.GetTemplateChild("vb"));
                }
            }
        }


        /// <summary>
        /// Runs each time a template is applied; both storyboards are begun again on the new "vb"
        /// part before they are seeked and paused.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // FindResource throws when a key cannot be resolved from this control, so both keys
            // must be reachable.
            dolumsb = (Storyboard)FindResource("KumsaatiDolum");
            bosalmasb = (Storyboard)FindResource("Kumsaatibosalma");

            int value = this.percent;

            if (bosalmasb != null && dolumsb != null)
            {
                if (value <= 100 && value >= 0)
                {
                    // The true argument makes each storyboard controllable, which Seek and Pause
                    // on the same element need.
                    bosalmasb.Begin((FrameworkElement)GetTemplateChild("vb"), true);
                    dolumsb.Begin((FrameworkElement)GetTemplateChild("vb"), true);

                    // StreamVisible is not touched here and keeps whatever the last Percent change
                    // set.
                    bosalmasb.Seek((FrameworkElement)GetTemplateChild("vb"), new TimeSpan(0, 0, value), TimeSeekOrigin.BeginTime);
                    dolumsb.Seek((FrameworkElement)GetTemplateChild("vb"), new TimeSpan(0, 0, value), TimeSeekOrigin.BeginTime);

                    dolumsb.Pause((FrameworkElement)GetTemplateChild("vb"));
                    bosalmasb.Pause((FrameworkElement)GetTemplateChild("vb"));
                }
            }
        }



    }
}
