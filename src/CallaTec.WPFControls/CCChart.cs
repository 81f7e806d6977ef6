/*
 * Draws a right-aligned, filled line chart of the numbers in Values onto the canvas named
 * chartCanvas in the control's template, and rebuilds the whole picture on each redraw. A redraw
 * follows a size change, replacing the Values collection, any change inside it, and changes to
 * ShowLine, MaxValue, LimitValue or ColumnCount. Other styling properties take effect at the next
 * such redraw. DrawLines first adjusts the automatic scale InternalMaxValue, then FillPoints
 * clears the canvas and adds the chart path and optional labelled lines for the scale top and the
 * limit. A Queue subclass that drops its oldest item when full is also defined here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CallaTec.WPFControls
{
    /// <summary>
    /// Queue that holds at most Limit items. Once the count reaches the limit, Enqueue removes the
    /// oldest item before adding, so with a limit of 3, enqueuing a, b, c, d leaves b, c, d.
    /// Enqueue hides the base method rather than overriding it, so a call made through a
    /// Queue&lt;T&gt; reference adds without trimming.
    /// </summary>
    public class LimitedQueue<T> : Queue<T>
    {
        public int Limit
        {
            get { return this.limit; }
            set { this.limit = value; }
        }
        private int limit = -1;

        /// <summary>
        /// The limit is also passed to the base queue as its initial capacity.
        /// </summary>
        public LimitedQueue(int limit)
            : base(limit)
        {
            this.Limit = limit;
        }

        public new void Enqueue(T item)
        {
            if (this.Count >= this.Limit)
            {
                this.Dequeue();
            }
            base.Enqueue(item);
        }
    }
    public class CCChart : Control, INotifyPropertyChanged
    {
        /// <summary>
        /// Every property here shares DependencyPropertyChanged as its change callback, but that
        /// callback redraws only for Values, ShowLine, MaxValue, LimitValue and ColumnCount.
        /// </summary>
        public static DependencyProperty ValuesProperty = DependencyProperty.Register("Values", typeof(ObservableCollection<double>), typeof(CCChart), new FrameworkPropertyMetadata(new ObservableCollection<double>(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DependencyPropertyChanged));
        public static DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(double), typeof(CCChart), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DependencyPropertyChanged));
        /// <summary>
        /// Automatic scale written by DrawLines. Its change callback does not redraw, so setting it
        /// during a redraw does not start another one.
        /// </summary>
        public static DependencyProperty InternalMaxValueProperty = DependencyProperty.Register("InternalMaxValue", typeof(double), typeof(CCChart), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DependencyPropertyChanged));
        public static DependencyProperty ColumnCountProperty = DependencyProperty.Register("ColumnCount", typeof(int), typeof(CCChart), new FrameworkPropertyMetadata(60, FrameworkPropertyMetadataOptions.None, DependencyPropertyChanged));
        public static DependencyProperty LimitValueProperty = DependencyProperty.Register("LimitValue", typeof(double), typeof(CCChart), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.None, DependencyPropertyChanged));
        public static DependencyProperty ShowLineProperty = DependencyProperty.Register("ShowLine", typeof(bool), typeof(CCChart), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DependencyPropertyChanged));
        /// <summary>
        /// The default fill is half-transparent white.
        /// </summary>
        public static DependencyProperty FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(CCChart), new FrameworkPropertyMetadata(new SolidColorBrush(new Color() { A = 0x80, R = 0xFF, G = 0xFF, B = 0xFF }), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DependencyPropertyChanged));
        public static DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(CCChart), new FrameworkPropertyMetadata(Brushes.Yellow, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DependencyPropertyChanged));
        public static DependencyProperty LastRemovedValueProperty = DependencyProperty.Register("LastRemovedValue", typeof(double?), typeof(CCChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, DependencyPropertyChanged));
        /// <summary>
        /// Set in OnApplyTemplate. While it is null, every drawing step is skipped.
        /// </summary>
        public Canvas _canvas;
        public static DependencyProperty StrokeDashProperty = DependencyProperty.Register("StrokeDash", typeof(DoubleCollection), typeof(CCChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, DependencyPropertyChanged));
        public static DependencyProperty LimitForeColorProperty = DependencyProperty.Register("LimitForeColor", typeof(Brush), typeof(CCChart), new FrameworkPropertyMetadata(Brushes.Red, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, DependencyPropertyChanged));
        public static DependencyProperty StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(CCChart), new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.None, DependencyPropertyChanged));

        public static bool collectionHandlerRegistered = false;

        public CCChart()
        {
            ColumnCount = 60;
            // Each chart gets its own collection, watched by its handler, rather than the shared
            // default.
            SetCurrentValue(ValuesProperty, new ObservableCollection<double>());
        }

        static CCChart()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CCChart), new FrameworkPropertyMetadata(typeof(CCChart)));
        }

        private NotifyCollectionChangedEventHandler CollectionChangeHandler;

        /// <summary>
        /// Point positions depend on the canvas's actual size, so a resize needs a full redraw.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            this.DrawLines();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no element of this name, the field stays null and FillPoints
            // returns at once. An element of another type makes the cast throw.
            this._canvas = (Canvas)GetTemplateChild("chartCanvas");
        }

        public double StrokeThickness
        {
            get { return (double)this.GetValue(StrokeThicknessProperty); }
            set { this.SetValue(StrokeThicknessProperty, value); }
        }

        public Brush LimitForeColor
        {
            get { return this.GetValue(LimitForeColorProperty) as Brush; }
            set { this.SetValue(LimitForeColorProperty, value); }
        }

        public Brush Fill
        {
            get { return (Brush)this.GetValue(FillProperty); }
            set { this.SetValue(FillProperty, value); }
        }

        public DoubleCollection StrokeDash
        {
            get { return this.GetValue(StrokeDashProperty) as DoubleCollection; }
            set { this.SetValue(StrokeDashProperty, value); }
        }

        public Brush Stroke
        {
            get { return (Brush)this.GetValue(StrokeProperty); }
            set { this.SetValue(StrokeProperty, value); }
        }

        public bool ShowLine
        {
            get { return (bool)this.GetValue(ShowLineProperty); }
            set { this.SetValue(ShowLineProperty, value); }
        }

        private static void DependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CCChart This = (CCChart)d;
            if (e.Property.Name == "Values")
            {
                // One handler is created per chart on first use and then kept, so the same
                // delegate instance can later be removed from a collection it was added to.
                if (This.CollectionChangeHandler == null)
                {
                    This.CollectionChangeHandler = delegate (object sender, NotifyCollectionChangedEventArgs le)
                    {
                        switch (le.Action)
                        {
                            case NotifyCollectionChangedAction.Add:
                                break;
                            case NotifyCollectionChangedAction.Remove:
                                break;
                            case NotifyCollectionChangedAction.Replace:
                                break;
                            case NotifyCollectionChangedAction.Move:
                                break;
                            case NotifyCollectionChangedAction.Reset:
                                break;
                        }
                        // Every kind of collection change leads to a full redraw; the switch does
                        // not change that.
                        This.DrawLines();
                    };
                }
                NotifyCollectionChangedEventHandler Handler = This.CollectionChangeHandler;
                ObservableCollection<double> newOC = e.NewValue as ObservableCollection<double>;
                ObservableCollection<double> oldOC = e.OldValue as ObservableCollection<double>;
                // The old collection is detached first. Removing the handler from the new
                // collection before adding it keeps it from being subscribed twice. If the new
                // value is null, that removal throws, which the empty catch absorbs after the old
                // collection is already detached.
                if (oldOC != null)
                {
                    try
                    {
                        oldOC.CollectionChanged -= Handler;
                        newOC.CollectionChanged -= Handler;
                    }
                    catch (Exception)
                    {
                    }
                }
                if (newOC != null)
                {
                    newOC.CollectionChanged += Handler;
                }
                This.DrawLines();
            }
            else if (e.Property.Name == "ShowLine")
            {
                This.DrawLines();
            }
            else if (e.Property.Name == "MaxValue")
            {
                This.DrawLines();
            }
            else if (e.Property.Name == "LimitValue")
            {
                This.DrawLines();
            }
            else if (e.Property.Name == "ColumnCount")
            {
                This.DrawLines();
            }
        }

        public double? LastRemovedValue
        {
            get { return this.GetValue(LastRemovedValueProperty) as double?; }
            set { this.SetValue(LastRemovedValueProperty, value); }
        }

        /// <summary>
        /// With ShowLine on, the scale is divided by three whenever a third of it still exceeds the
        /// largest value, and is then raised to at least that value. For example, a scale of 900
        /// with a largest value of 200 becomes 300; on the next redraw 100 is not above 200, so it
        /// stays 300. The scale thus falls by at most one step per redraw but rises at once. With
        /// ShowLine off the scale is left alone, so values above it plot above the canvas top.
        /// </summary>
        private void DrawLines()
        {
            if (ShowLine)
            {
                var dCrtMax = (Values != null && Values.Count > 0) ? Values.Max() : 0;
                if ((InternalMaxValue / 3) > dCrtMax)
                {
                    InternalMaxValue = InternalMaxValue / 3;
                }
                InternalMaxValue = Math.Max(dCrtMax, InternalMaxValue);
            }
            FillPoints();
        }

        private void FillPoints()
        {
            if (_canvas == null)
                return;

            // Clearing detaches the label grids kept from earlier redraws, so they can be added
            // again below; WPF refuses to add an element that already has a parent.
            this._canvas.Children.Clear();

            // MaxValue acts as a floor for the scale, so the chart never zooms in past it.
            double maxValue = Math.Max(InternalMaxValue, MaxValue);
            // The canvas has already been cleared here, so a zero scale or no values draws
            // nothing, and a zero scale never divides by zero.
            if (maxValue == 0 || Values == null)
                return;

            // Pixels per unit of value, and pixels per column. Values fill the rightmost columns:
            // with 60 columns, width 5 and 10 values, x is 250, the first point sits at 255 and
            // the last at 300, the right edge. More values than columns give a negative x, and the
            // earliest points fall off the left side.
            double y_view_box = _canvas.ActualHeight / maxValue;
            double width = _canvas.ActualWidth / this.ColumnCount;
            double x = (ColumnCount - Values.Count) * width;

            if (LastRemovedValue != null)
            {
                var lastpoint = CalcY((double)LastRemovedValue, y_view_box);
            }


            Path path = new Path();
            path.Stroke = Stroke;
            path.StrokeDashArray = StrokeDash;
            path.Fill = Fill;
            path.StrokeThickness = this.StrokeThickness;

            StreamGeometry geometry = new StreamGeometry();

            using (StreamGeometryContext ctx = geometry.Open())
            {
                // The figure starts on the baseline below where the data begins. It is filled but
                // left open, so the area under the points is shaded.
                ctx.BeginFigure(new Point(x, _canvas.ActualHeight), true, false);
                for (int i = 0; i < Values.Count; i++)
                {
                    ctx.LineTo(new Point((ColumnCount - (Values.Count - (i + 1))) * width, CalcY(Values[i], y_view_box)), true, false);
                }
                // This closing edge to the bottom-right corner is not stroked, so the fill reaches
                // the baseline without a drawn line along it.
                ctx.LineTo(new Point(_canvas.ActualWidth, _canvas.ActualHeight), false, false);
            }

            // Freezing makes the geometry read-only, which lets WPF skip change tracking for it.
            geometry.Freeze();

            path.Data = geometry;
            path.Width = _canvas.ActualWidth;
            path.Height = _canvas.ActualHeight;
            _canvas.Children.Add(path);

            // The label value is the scale divided by 128. Below 1 it is shown times 1000 in Kbps,
            // so a scale of 64 reads "500.00 Kbps" and a scale of 256 reads "2.00 Mbps".
            double dbLimit = maxValue / 128;
            bool isSmall = dbLimit < 1;
            if (ShowLine == true)
            {
                // The grid is built once with the Foreground current at that time, so later
                // Foreground changes do not recolour it.
                if (mGridNormal == null)
                    mGridNormal = CreateTopLine(Foreground, false);
                {
                    // The statements in these braces run on every redraw, not only after the grid
                    // is created. CreateTopLine must run first, because it replaces mTextNormal
                    // with the TextBlock inside the grid.
                    mTextNormal.Text = String.Format("{0:0.00} {1}", isSmall == false ? dbLimit : dbLimit * 1000, isSmall == false ? "Mbps" : "Kbps");
                    // Subtracting 6 matches the 3-pixel left and right margins set in
                    // CreateTopLine.
                    mGridNormal.Width = _canvas.ActualWidth - 6;
                    try
                    {
                        // CalcY of the scale top is 0, so the grid's top sits 10 pixels above the
                        // canvas. An infinite result skips adding the grid.
                        double dTop = CalcY(maxValue, y_view_box) - 10;
                        if (double.IsNegativeInfinity(dTop) || double.IsPositiveInfinity(dTop))
                        {

                        }
                        else
                        {
                            Canvas.SetTop(mGridNormal, dTop);
                            _canvas.Children.Add(mGridNormal);
                        }
                    }
                    catch (Exception) { }
                }
            }

            // The limit line appears only for a positive LimitValue. Its label is computed the
            // same way from LimitValue, and it is placed at the limit's height on the same scale,
            // so a limit above the scale sits above the canvas.
            if (LimitValue > 0)
            {
                dbLimit = LimitValue / 128;
                isSmall = dbLimit < 1;
                if (mGridLimit == null)
                    mGridLimit = CreateTopLine(LimitForeColor, true);
                mTextLimit.Text = String.Format("{0:0.00} {1}", isSmall == false ? dbLimit : dbLimit * 1000, isSmall == false ? "Mbps" : "Kbps");
                mGridLimit.Width = _canvas.ActualWidth - 6;
                try
                {
                    double dTop = CalcY(LimitValue, y_view_box) - 10;
                    if (double.IsNegativeInfinity(dTop) || double.IsPositiveInfinity(dTop))
                    {

                    }
                    else
                    {
                        Canvas.SetTop(mGridLimit, dTop);
                        _canvas.Children.Add(mGridLimit);
                    }
                }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// LimitText and BandText are plain properties that raise PropertyChanged only when the
        /// value actually changes.
        /// </summary>
        public string LimitText
        {
            set
            {
                if (this._LimitText != value)
                {
                    this._LimitText = value;
                    OnPropertyChanged("LimitText");
                }
            }
            get { return _LimitText; }
        }
        public string BandText
        {
            set
            {
                if (this._BandText != value)
                {
                    this._BandText = value;
                    OnPropertyChanged("BandText");
                }
            }
            get { return _BandText; }
        }
        public double InternalMaxValue
        {
            get
            {
                return (double)this.GetValue(InternalMaxValueProperty);
            }
            set { this.SetValue(InternalMaxValueProperty, value); }
        }

        private Grid mGridNormal, mGridLimit;
        private string _BandText;

        private TextBlock mTextLimit = new TextBlock();
        private TextBlock mTextNormal = new TextBlock();

        /// <summary>
        /// Builds a one-row grid with the label in an auto-width column on the left and a line in
        /// the remaining star column. The rectangle path is stretched to the column width and
        /// squeezed to 0.5 pixels high, so it shows as a horizontal line. The new TextBlock
        /// replaces mTextLimit or mTextNormal, depending on limit, and that is how FillPoints later
        /// reaches the label text.
        /// </summary>
        private Grid CreateTopLine(Brush lineColor, bool limit)
        {
            Grid ret = new Grid();
            Path l = new Path();

            l.Data = Geometry.Parse("M0.5,0.5 L18.5,0.5 L18.5,15.833 L0.5,15.833 z");
            l.HorizontalAlignment = HorizontalAlignment.Stretch;
            l.VerticalAlignment = VerticalAlignment.Center;
            l.Height = 0.5;
            l.Width = double.NaN;
            l.Stroke = lineColor;
            l.Stretch = Stretch.Fill;

            ret.Margin = new Thickness(3, 0, 3, 0);
            ret.Width = double.NaN;
            ret.HorizontalAlignment = HorizontalAlignment.Stretch;
            ret.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            ret.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            ret.RowDefinitions.Add(new RowDefinition());

            TextBlock t = new TextBlock();
            t.VerticalAlignment = VerticalAlignment.Top;
            t.FontSize = 7;
            t.Margin = new Thickness(2);
            t.Foreground = lineColor;
            Grid.SetColumn(l, 1);
            Grid.SetColumn(t, 0);
            ret.Children.Add(t);
            ret.Children.Add(l);
            Grid.SetRow(l, 0);
            Grid.SetRow(t, 0);
            if (limit)
                mTextLimit = t;
            else
                mTextNormal = t;
            return ret;
        }

        /// <summary>
        /// Converts a value to a canvas Y, with 0 at the bottom edge and the scale maximum at Y 0.
        /// For example, height 100, perY 0.5 and value 40 give 80.
        /// </summary>
        private double CalcY(double val, double perY)
        {
            return _canvas.ActualHeight - (val * perY);
        }

        public List<Point> Points { set; get; }

        public ObservableCollection<double> Values
        {
            get { return this.GetValue(ValuesProperty) as ObservableCollection<double>; }
            set { this.SetValue(ValuesProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)this.GetValue(MaxValueProperty); }
            set { this.SetValue(MaxValueProperty, value); }
        }

        public double LimitValue
        {
            get { return (double)this.GetValue(LimitValueProperty); }
            set { this.SetValue(LimitValueProperty, value); }
        }

        public int ColumnCount
        {
            get { return (int)this.GetValue(ColumnCountProperty); }
            set { this.SetValue(ColumnCountProperty, value); }
        }

        /// <summary>
        /// Notifies binding clients of LimitText and BandText; it does nothing when no one has
        /// subscribed.
        /// </summary>
        private void OnPropertyChanged(string PropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string _LimitText { get; set; }
    }
}
