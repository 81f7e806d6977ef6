/*
 * Renders text as a scrolling dot-matrix sign on a WriteableBitmap. The constructor loads a font
 * from an embedded resource, mapping each character to a list of 16-bit column patterns, and
 * FillMatrixColumn turns TextValue into one flat list of such columns. CreateImage sizes the
 * bitmap from that list and the control width, then DrawBitmap paints every LED as a small
 * rectangle in the on or off color. While TextShift is true a threading timer fires every 50 ms,
 * hops to the UI thread and rotates each bitmap row left by one LED column, so the text loops
 * without a redraw.
 */
namespace CallaTec.WPFControls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using CallaTec.Utilities;

    /// <summary>
    /// Dot Matrix Display Control
    /// </summary>
    public class LedMatrixDisplay : Control
    {
        public static DependencyProperty TextValueProperty;
        public static DependencyProperty PixelWidthProperty;
        public static DependencyProperty PixelHeightProperty;
        public static DependencyProperty TextShiftProperty;
        public static DependencyProperty BitmapProperty;
        public static DependencyProperty DisplayForegroundProperty;
        public static DependencyProperty DisplayBackgroundProperty;
        public static DependencyProperty DisplayLedOffColorProperty;
        /// <summary>
        /// LED columns drawn when the text is narrower than the control; 0 means the bitmap is
        /// exactly as wide as the text.
        /// </summary>
        public int VirtualColumnCount { get; set; }
        /// <summary>
        /// One ushort per LED column of the whole text, bit n lighting row n from the top.
        /// </summary>
        private List<ushort> _MatrixColumns;
        /// <summary>
        /// Character, as a string key, to its column patterns; replaced by the deserialized
        /// resource in the constructor.
        /// </summary>
        Dictionary<string, List<ushort>> FontMatrix = new Dictionary<string, List<ushort>>();
        /// <summary>
        /// A System.Threading.Timer, so its callbacks run on a pool thread rather than the UI
        /// thread.
        /// </summary>
        private Timer ShiftTimer;

        /// <summary>
        /// Dependency property changed event arguments
        /// </summary>
        /// <param name="d">dependency object</param>
        /// <param name="e">dependency event arguments</param>
        private static void PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LedMatrixDisplay ctrl = d as LedMatrixDisplay;

            // Only TextValue, PixelWidth and TextShift act here. Pixel height and colour changes
            // show on the next CreateImage, from a resize or a text change.
            switch (e.Property.Name)
            {
                case "PixelWidth":
                    // The shift step follows the width, so the bitmap is redrawn with it.
                    ctrl.CreateImage();
                    break;
                case "TextValue":
                    ctrl.FillMatrixColumn(Convert.ToString(e.NewValue));
                    ctrl.CreateImage();
                    break;
                case "TextShift":
                    // 50 ms between shifts when scrolling is on; -1 is Timeout.Infinite, which
                    // stops the timer.
                    int dueTime = (bool)e.NewValue ? 50 : -1;

                    ctrl.ShiftTimer.Change(dueTime, dueTime);
                    break;
            }
        }

        /// <summary>
        /// Dot Matrix Display Control constructor.
        /// </summary>
        public LedMatrixDisplay()
        {
            System.Reflection.Assembly _assembly;
            System.IO.Stream _imageStream;

            _assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null when no resource has this name, so the font
            // must be embedded under it.
            string matrixData = "CallaTec.WPFControls.led.txt";
            
            byte[] matrix = null;

            using (_imageStream = _assembly.GetManifestResourceStream(matrixData))
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                _imageStream.CopyTo(ms);
                 matrix = ms.ToArray();
            }

            string datapath = System.IO.Path.Combine(FileOperations.GetUserDataPath("LedMatrix"), "led.txt");

            this.FontMatrix = Serialize.DeserialObject<Dictionary<string, List<ushort>>>(matrix);

            // The default TextValue raises no change callback, so its columns are built here.
            FillMatrixColumn(this.TextValue);

            // Created with no due time, so it stays idle until OnApplyTemplate, Loaded or a
            // TextShift change arms it.
            this.ShiftTimer = new Timer(this.ShiftTimerCallBack);
            // Scrolling stops while the control is out of its window and starts again when it is
            // back.
            this.Unloaded += (s, e) => this.ShiftTimer.Change(-1, -1);
            this.Loaded += (s, e) => { if (this.TextShift) this.ShiftTimer.Change(50, 50); };
        }

        private void ShiftTimerCallBack(object state)
        {
            // Stopping first keeps callbacks from piling up while a shift runs; ShiftBitmapToLeft
            // re-arms the timer after the shift, so each 50 ms wait starts when the previous shift
            // ends.
            this.ShiftTimer.Change(-1, -1);
            ShiftBitmapToLeft();
        }

        /// <summary>
        /// Static constructor.
        /// </summary>
        static LedMatrixDisplay()
        {
            TextValueProperty =
                DependencyProperty.Register("TextValue", typeof(string), typeof(LedMatrixDisplay),
                new FrameworkPropertyMetadata("CallaTec Display Matrix", new PropertyChangedCallback(PropertyChanged)));

            PixelWidthProperty =
                DependencyProperty.Register("PixelWidth", typeof(int), typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(4,
                    new PropertyChangedCallback(PropertyChanged)));

            PixelHeightProperty =
                DependencyProperty.Register("PixelHeight", typeof(int), typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(4,
                    new PropertyChangedCallback(PropertyChanged)));

            TextShiftProperty =
                DependencyProperty.Register("TextShift", typeof(bool), typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(true,
                    new PropertyChangedCallback(PropertyChanged)));

            BitmapProperty =
                DependencyProperty.Register("Bitmap", typeof(WriteableBitmap), typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(PropertyChanged)));

            DisplayForegroundProperty =
                DependencyProperty.Register("DisplayForeground", typeof(Color), typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(Colors.White,
                    new PropertyChangedCallback(PropertyChanged)));

            DisplayBackgroundProperty =
                DependencyProperty.Register("DisplayBackground", typeof(Color), typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(Colors.Blue,
                    new PropertyChangedCallback(PropertyChanged)));

            DisplayLedOffColorProperty =
                DependencyProperty.Register("DisplayLedOffColor", typeof(Color), typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(Color.FromArgb(0xff, 0x57, 0x92, 0xD2),
                    new PropertyChangedCallback(PropertyChanged)));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(LedMatrixDisplay), new FrameworkPropertyMetadata(typeof(LedMatrixDisplay)));
        }

        public override void OnApplyTemplate()
        {

            base.OnApplyTemplate();

            // ActualWidth can still be 0 before layout, in which case no padding columns are
            // added.
            CreateImage();

            int dueTime = this.TextShift ? 50 : -1;

            ShiftTimer.Change(dueTime, dueTime);
        }
        public override void BeginInit()
        {
            base.BeginInit();
            // The XAML loader calls BeginInit, so only controls initialized that way redraw on
            // resize, and each call adds one more handler.
            this.SizeChanged += new SizeChangedEventHandler(LedMatrixDisplay_SizeChanged);
        }

        private void LedMatrixDisplay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.CreateImage();
        }

        private void CreateImage()
        {
            // Each LED takes PixelWidth pixels plus a one-pixel gap before it, with one closing
            // gap: 10 columns at PixelWidth 4 give 10 × 5 + 1 = 51 pixels. The height is fixed at
            // 16 rows, 16 × 5 + 1 = 81 at PixelHeight 4.
            int iWidth = (this.MatrixColumns.Count * (this.PixelWidth + 1)) + 1;
            int iHeight = (16 * (this.PixelHeight + 1)) + 1;

            // Text shorter than the control is padded with dark columns. With ActualWidth 203 and
            // PixelWidth 4, fillNumber is ceil(203 / 5) = 41 and fillWidth 206 exceeds 203, so the
            // grid gets 40 columns and 201 pixels, the widest that fits.
            if (iWidth < this.ActualWidth)
            {
                int fillNumber = (int)System.Math.Ceiling(this.ActualWidth / (this.PixelWidth + 1));

                int fillWidth = (fillNumber * (this.PixelWidth + 1)) + 1;

                if (fillWidth > this.ActualWidth)
                {
                    iWidth = ((fillNumber - 1) * (this.PixelWidth + 1)) + 1;

                    this.VirtualColumnCount = fillNumber - 1;
                }
                else
                {
                    iWidth = fillWidth;

                    this.VirtualColumnCount = fillNumber;
                }
            }
            else
                this.VirtualColumnCount = 0;

            if (this.Bitmap != null)
                this.Bitmap.GetBitmapContext().Dispose();

            // A new bitmap on every call discards any shift already applied, so scrolling restarts
            // from the text's first column.
            this.Bitmap = new WriteableBitmap(iWidth, iHeight, 0d, 0d, PixelFormats.Pbgra32, null);

            // Ties the control's Height to the bitmap, so PixelHeight sets how tall the control
            // is.
            this.Height = iHeight;

            DrawBitmap();
        }

        private void DrawBitmap()
        {
            // Columns past the end of the text exist only when padding was added, and they are
            // drawn as off LEDs.
            int columns = this.VirtualColumnCount != 0 ? this.VirtualColumnCount : this.MatrixColumns.Count;

            this.Bitmap.Clear(this.DisplayBackground);

            for (int row = 0; row < 16; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // The bit for the row picks the color: a column value of 0x0003 lights rows 0
                    // and 1, the top two.
                    if (column < this.MatrixColumns.Count)
                    {
                        // row 0-15
                        if ((this.MatrixColumns[column] & (1 << row)) != 0)
                            DrawRectPoint(column, row, this.DisplayForeground);
                        else
                            DrawRectPoint(column, row, this.DisplayLedOffColor);
                    }
                    else
                        DrawRectPoint(column, row, this.DisplayLedOffColor);
                }
            }
        }

        private void DrawRectPoint(int xPos, int yPos, Color color)
        {
            int x = 0;
            int x1 = 0;
            int y = 0;
            int y1 = 0;

            // Equals xPos × (PixelWidth + 1) + 1, leaving the gap before each LED: column 2 at
            // PixelWidth 4 spans x 11 to 15. y works the same way with PixelHeight.
            x = (xPos * this.PixelWidth) + (xPos + 1);
            x1 = x + this.PixelWidth;
            y = (yPos * this.PixelHeight) + (yPos + 1);
            y1 = y + this.PixelHeight;

            this.Bitmap.FillRectangle(x, y, x1, y1, color);
        }

        /// <summary>
        /// Called on the timer's pool thread, it re-enters itself on the UI thread through a
        /// blocking Invoke. Only that pass shifts the bitmap, and it re-arms the timer only while
        /// TextShift is still true.
        /// </summary>
        private void ShiftBitmapToLeft()
        {
            //Then it can be checked whether using the Dispatcher is necessary
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                // Note that invoking without params will only work on methods with void type
                Application.Current.Dispatcher.Invoke((System.Windows.Forms.MethodInvoker)delegate { this.ShiftBitmapToLeft(); }, null);
            }
            else
            {
                ShiftBitmapToLeftTask();

                if (this.TextShift)
                    this.ShiftTimer.Change(50, 50);
            }
        }

        /// <summary>
        /// shift the bitmap to left
        /// </summary>
        private void ShiftBitmapToLeftTask()
        {
            //consider performance 
            var elem = this.Bitmap.PixelWidth;

            //don't change the height of the image
            for (int y = 0, pixelHeight = this.Bitmap.PixelHeight; y < pixelHeight; y++)
            {
                int offset = y * (elem * 4) + 1;

                // Each row is read, rotated and written back on its own, one pixel short of the
                // full width.
                byte[] pixels = this.Bitmap.ToByteArray(offset, elem - 1);

                // Rotates the row's bytes left by (PixelWidth + 1) × 4, one LED column with its
                // gap at 4 bytes per Pbgra32 pixel, which is 20 bytes or 5 pixels at PixelWidth 4.
                // Bytes pushed off the left come back on the right.
                pixels.ShiftLeftWithCircular(((this.PixelWidth * 4) + 4));

                using (var context = this.Bitmap.GetBitmapContext())
                {
                    BitmapContext.BlockCopy(pixels, 0, context, offset, (elem - 1) * 4);
                }
            }

        }

        /// <summary>
        /// Pads the text with one space on each side. Each character found in the font adds its
        /// non-zero columns and then one blank column, and a space missing from the font adds three
        /// blank columns. Any other unknown character is dropped. A null value becomes just the two
        /// padding spaces.
        /// </summary>
        private void FillMatrixColumn(string value)
        {
            value = " " + value + " ";

            this.MatrixColumns.Clear();

            foreach (char number in value)
            {
                if (this.FontMatrix.ContainsKey(number.ToString()))
                {
                    foreach (ushort ele in this.FontMatrix[number.ToString()])
                    {
                        if (ele != 0)
                        {
                            this.MatrixColumns.Add(ele);
                        }
                    }

                    // Glyph columns that were all zero are skipped above, so this blank column is
                    // the only gap between characters.
                    this.MatrixColumns.Add(0);
                }
                else if (number.ToString() == " ")
                {
                    this.MatrixColumns.Add(0);
                    this.MatrixColumns.Add(0);
                    this.MatrixColumns.Add(0);
                }
            }
        }

        #region Public Properties

        /// <summary>
        /// Gets or sets whether the text scrolls.
        /// </summary>
        public bool TextShift
        {
            get { return (bool)GetValue(LedMatrixDisplay.TextShiftProperty); }
            set { SetValue(LedMatrixDisplay.TextShiftProperty, value); }
        }

        #endregion

        #region Properties

        private WriteableBitmap Bitmap
        {
            get { return (WriteableBitmap)GetValue(LedMatrixDisplay.BitmapProperty); }
            set { SetValue(LedMatrixDisplay.BitmapProperty, value); }
        }

        /// <summary>
        /// Created empty on first read, so FillMatrixColumn can Clear it without a null check.
        /// </summary>
        private List<ushort> MatrixColumns
        {
            get
            {
                if (_MatrixColumns == null)
                {
                    _MatrixColumns = new List<ushort>();
                }

                return _MatrixColumns;
            }
            set
            {
                _MatrixColumns = value;
            }
        }

        public int PixelHeight
        {
            get { return (int)GetValue(LedMatrixDisplay.PixelHeightProperty); }
            set { SetValue(LedMatrixDisplay.PixelHeightProperty, value); }
        }

        public int PixelWidth
        {
            get { return (int)GetValue(LedMatrixDisplay.PixelWidthProperty); }
            set { SetValue(LedMatrixDisplay.PixelWidthProperty, value); }
        }

        public string TextValue
        {
            get { return (string)GetValue(LedMatrixDisplay.TextValueProperty); }
            set { SetValue(LedMatrixDisplay.TextValueProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Display Foreground color.
        /// </summary>
        public Color DisplayForeground
        {
            get { return (Color)GetValue(DisplayForegroundProperty); }
            set { SetValue(LedMatrixDisplay.DisplayForegroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Display Background color.
        /// </summary>
        public Color DisplayBackground
        {
            get { return (Color)GetValue(DisplayBackgroundProperty); }
            set { SetValue(LedMatrixDisplay.DisplayBackgroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Display LED OFF color.
        /// </summary>
        public Color DisplayLedOffColor
        {
            get { return (Color)GetValue(DisplayLedOffColorProperty); }
            set { SetValue(LedMatrixDisplay.DisplayLedOffColorProperty, value); }
        }

        #endregion
    }


    public static class Extensions
    {
        #region Public Methods
        /// <summary>
        /// Rotates srcArray in place by moving the first element to the end shiftCount times:
        /// [1,2,3,4] shifted by 2 gives [3,4,1,2]. Each step copies the whole array, so the cost
        /// grows with length × shiftCount. A count of 0 or less leaves the array unchanged, and an
        /// empty array throws on srcArray[0] when the count is positive.
        /// </summary>
        public static void ShiftLeftWithCircular<T>(this T[] srcArray, int shiftCount)
        {
            for (int i = 0; i < shiftCount; i++)
            {
                var temp = srcArray[0]; // get the first item
                Array.Copy(srcArray, 1, srcArray, 0, srcArray.Length - 1); // shifted to left
                srcArray[srcArray.Length - 1] = temp; // move the first item to last place
            }
        }
        #endregion
        

    }

    
}
