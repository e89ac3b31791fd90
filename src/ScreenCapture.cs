using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Quickdraw
{
    internal static class ScreenCapture
    {
        /// <summary>
        /// Copies an area of the screen in device pixels: Full at full size, Small scaled down by
        /// the divisor. Both are frozen, so they can be used from any thread.
        /// </summary>
        public static ScreenShot Capture(Native.RECT area, int divisor)
        {
            int w = area.Width, h = area.Height, sw = w / divisor, sh = h / divisor;

            IntPtr screen = Native.GetDC(IntPtr.Zero);
            IntPtr fullDc = Native.CreateCompatibleDC(screen), smallDc = Native.CreateCompatibleDC(screen);
            IntPtr full = Native.CreateCompatibleBitmap(screen, w, h), small = Native.CreateCompatibleBitmap(screen, sw, sh);
            try
            {
                IntPtr oldFull = Native.SelectObject(fullDc, full), oldSmall = Native.SelectObject(smallDc, small);
                Native.BitBlt(fullDc, 0, 0, w, h, screen, area.Left, area.Top, Native.SRCCOPY | Native.CAPTUREBLT);
                // HALFTONE averages the pixels it drops, so the small copy is smooth rather than
                // sampled.
                Native.SetStretchBltMode(smallDc, Native.HALFTONE);
                Native.StretchBlt(smallDc, 0, 0, sw, sh, fullDc, 0, 0, w, h, Native.SRCCOPY);
                // The bitmaps are selected out before WPF copies them.
                Native.SelectObject(fullDc, oldFull);
                Native.SelectObject(smallDc, oldSmall);
                return new ScreenShot(ToBitmapSource(full), ToBitmapSource(small));
            }
            finally
            {
                Native.DeleteObject(full);
                Native.DeleteObject(small);
                Native.DeleteDC(fullDc);
                Native.DeleteDC(smallDc);
                Native.ReleaseDC(IntPtr.Zero, screen);
            }
        }

        static BitmapSource ToBitmapSource(IntPtr hbm)
        {
            // WPF copies the pixels, so the HBITMAP can be deleted afterwards.
            var bs = Imaging.CreateBitmapSourceFromHBitmap(hbm, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            bs.Freeze();
            return bs;
        }
    }
}
