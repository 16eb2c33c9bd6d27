using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace OblaRo.Windows.Extensions
{
    /// <summary>
    /// Pixel drawing on 32-bit bitmaps (one int a pixel, ARGB as the caller gives it).
    /// </summary>
    public static class WriteableBitmapExtensions
    {
        /// <summary>
        /// Sets every pixel to 0 (transparent).
        /// </summary>
        public static void Clear(this WriteableBitmap bitmap)
        {
            bitmap.Lock();
            try
            {
                var row = new byte[bitmap.BackBufferStride];
                for (var y = 0; y < bitmap.PixelHeight; y++)
                    Marshal.Copy(row, 0, bitmap.BackBuffer + y * bitmap.BackBufferStride, row.Length);
                bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
            }
            finally
            {
                bitmap.Unlock();
            }
        }

        /// <summary>
        /// Draws a one-pixel line from (x1, y1) to (x2, y2), both ends included; pixels outside the
        /// bitmap are skipped. The caller locks the bitmap and marks the area dirty.
        /// </summary>
        public static void DrawLine(this WriteableBitmap bitmap, int x1, int y1, int x2, int y2, int color)
        {
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            var stride = bitmap.BackBufferStride;
            var buffer = bitmap.BackBuffer;

            // Bresenham: steps along the longer axis, moving on the shorter one when the error
            // passes half a pixel.
            int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
            int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
            var error = dx + dy;
            while (true)
            {
                if (x1 >= 0 && x1 < width && y1 >= 0 && y1 < height)
                    Marshal.WriteInt32(buffer, y1 * stride + x1 * 4, color);
                if (x1 == x2 && y1 == y2)
                    break;
                var e2 = 2 * error;
                if (e2 >= dy)
                {
                    error += dy;
                    x1 += sx;
                }
                if (e2 <= dx)
                {
                    error += dx;
                    y1 += sy;
                }
            }
        }
    }
}
