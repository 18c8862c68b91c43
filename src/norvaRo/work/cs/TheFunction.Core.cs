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

        /// <summary>
        /// convolve with the square matrix w, w[row,column] centered on the pixel:
        /// sum/divisor+offset, pixels past the edge take the nearest edge pixel
        /// </summary>
        public static Boolean ProcessWithMatrix(ref Bitmap b, int[,] w, int divisor, int offset)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            int n = w.GetLength(0);
            int e = n / 2;
            int red, green, blue;
            Bitmap b0 = (Bitmap)b.Clone();
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    red = green = blue = 0;
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < n; j++)
                        {
                            c.SetPixelOffsets(Math.Min(wi - 1, Math.Max(0, x + j - e)), Math.Min(hi - 1, Math.Max(0, y + i - e)));
                            red += c.Red * w[i, j];
                            green += c.Green * w[i, j];
                            blue += c.Blue * w[i, j];
                        }
                    d.SetPixelOffsets(x, y);
                    d.Red = ToByte(red / divisor + offset);
                    d.Green = ToByte(green / divisor + offset);
                    d.Blue = ToByte(blue / divisor + offset);
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// average of the (2*radius+1)^2 square around each pixel; 0 leaves the picture as it is
        /// </summary>
        public static Boolean Blur(ref Bitmap b, int radius)
        {
            int n = radius * 2 + 1;                //the matrix is n*n
            int[,] w = new int[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    w[i, j] = 1;
            return ProcessWithMatrix(ref b, w, n * n, 0);
        }
    }
}
