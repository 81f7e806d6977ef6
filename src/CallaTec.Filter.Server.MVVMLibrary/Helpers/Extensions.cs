using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace CallaTec.Filter.Server
{
    public static class Extensions
    {
        /// <summary>
        /// It takes a bitmap object and provides a frozen Bitmap Source object for display.
        /// </summary>
        /// <param name="bitmap">bitmap image.</param>
        /// <returns></returns>
        public static BitmapSource Bitmap2BitmapImage(this Bitmap bitmap)
        {
            // GetHbitmap creates a GDI bitmap that the garbage collector does not track, so the
            // handle must be released with DeleteObject once WPF has copied the pixels.
            IntPtr hBitmap = bitmap.GetHbitmap();
            BitmapSource retval;

            retval = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

            // Freezing makes the source read-only so it can be handed to UI elements created on
            // another thread, such as the timer thread that raises export notifications.
            retval.Freeze();
            DeleteObject(hBitmap);
            return retval;
        }

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Icon nesnesini anlaşılabilr formata getirir.
        /// It takes a icon type and provides a Bitmap Source object. 
        /// </summary>
        /// <param name="icon"></param>
        /// <returns>BitmapSource</returns>
        public static BitmapSource ToImageSource(this Icon icon)
        {
            // The intermediate Bitmap from ToBitmap is disposed, and the GDI handle is released
            // explicitly.
            IntPtr h;
            using (var bitmap = icon.ToBitmap())
                h = bitmap.GetHbitmap();
            BitmapSource retval = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // A failed DeleteObject is surfaced as a Win32Exception carrying the last Win32 error.
            if (!DeleteObject(h)) { throw new Win32Exception(); }
            return retval;
        }
    }
}
