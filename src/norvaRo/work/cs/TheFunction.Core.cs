using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageProcessing
{
    public static partial class ImageFilters
    {
        /// <summary>
        /// call 'fun' on every pixel of a 24bits bitmap, with red, green and blue in that order
        /// </summary>
        public static Boolean ChangePixels(ref Bitmap b, PixelOperation fun, params double[] param)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            byte r, g, bl;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    c.SetPixelOffsets(x, y);
                    r = c.Red;
                    g = c.Green;
                    bl = c.Blue;
                    fun(ref r, ref g, ref bl, param);
                    c.Red = r;
                    c.Green = g;
                    c.Blue = bl;
                }
            c.Dispose();
            return true;
        }
    }
}
