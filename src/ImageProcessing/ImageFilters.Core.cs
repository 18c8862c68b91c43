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
            // Only 24-bit RGB is handled. Any other pixel format returns false before anything is
            // read or written.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            byte r, g, bl;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    // Each pixel goes into locals, through fun by reference and back again, so fun
                    // changes exactly one pixel per call. param is the same array on every call.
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
            // Only the row count is read. w must be square with an odd side so that e = n/2 is the
            // centre; n = 3 gives taps at -1, 0 and +1.
            int n = w.GetLength(0);
            int e = n / 2;
            int red, green, blue;
            // Sums are read from the clone, so pixels already written into b never feed the ones
            // computed after them.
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
                            // Clamping repeats the edge: with e = 1 at x = 0, column -1 is read as
                            // column 0. Row i of w follows y and column j follows x.
                            c.SetPixelOffsets(Math.Min(wi - 1, Math.Max(0, x + j - e)), Math.Min(hi - 1, Math.Max(0, y + i - e)));
                            red += c.Red * w[i, j];
                            green += c.Green * w[i, j];
                            blue += c.Blue * w[i, j];
                        }
                    d.SetPixelOffsets(x, y);
                    // Integer division truncates before the offset is added, and ToByte clamps the
                    // result. With divisor 1 and offset 127, a zero response gives 127. Divisor 0
                    // throws DivideByZeroException.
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
            // Dividing by n*n gives the plain mean. Radius 2 is a 5x5 matrix over 25; radius 0 is
            // a 1x1 matrix over 1, which keeps every pixel.
            return ProcessWithMatrix(ref b, w, n * n, 0);
        }

        /// <summary>
        /// bilinear: mix the 2x2 source pixels around (sx,sy) into (x,y) of the target
        /// </summary>
        public static void CopyPixel2(RgbBitmapBuffer target, RgbBitmapBuffer source, int x, int y, double sx, double sy)
        {
            Interpolate((i, j, ch) => source[i, j, ch], (ch, v) => target[x, y, ch] = v, ColorChannel.Red, sx, sy, 2, Linear);
        }

        /// <summary>
        /// bicubic: cubic convolution (a=-0.5) of the 4x4 source pixels around (sx,sy)
        /// </summary>
        public static void CopyPixel3(RgbBitmapBuffer target, RgbBitmapBuffer source, int x, int y, double sx, double sy)
        {
            Interpolate((i, j, ch) => source[i, j, ch], (ch, v) => target[x, y, ch] = v, ColorChannel.Red, sx, sy, 4, t => Cubic(t, -0.5));
        }

        /// <summary>
        /// sharper bicubic: cubic convolution (a=-1) of the 4x4 source pixels around (sx,sy)
        /// </summary>
        public static void CopyPixel4(RgbBitmapBuffer target, RgbBitmapBuffer source, int x, int y, double sx, double sy)
        {
            Interpolate((i, j, ch) => source[i, j, ch], (ch, v) => target[x, y, ch] = v, ColorChannel.Red, sx, sy, 4, t => Cubic(t, -1));
        }

        /// <summary>
        /// Lanczos with two lobes over the 4x4 source pixels around (sx,sy)
        /// </summary>
        public static void CopyPixel5(RgbBitmapBuffer target, RgbBitmapBuffer source, int x, int y, double sx, double sy)
        {
            Interpolate((i, j, ch) => source[i, j, ch], (ch, v) => target[x, y, ch] = v, ColorChannel.Red, sx, sy, 4, Lanczos2);
        }

        /// <summary>
        /// bicubic: cubic convolution (a=-0.75) of the 4x4 source pixels around (sx,sy)
        /// </summary>
        public static void CopyPixel6(RgbBitmapBuffer target, RgbBitmapBuffer source, int x, int y, double sx, double sy)
        {
            Interpolate((i, j, ch) => source[i, j, ch], (ch, v) => target[x, y, ch] = v, ColorChannel.Red, sx, sy, 4, t => Cubic(t, -0.75));
        }

        /// <summary>
        /// bilinear like CopyPixel2, over blue, green, red and alpha
        /// </summary>
        public static void CopyPixelArgb(Argb32BitmapBuffer target, Argb32BitmapBuffer source, int x, int y, double sx, double sy)
        {
            Interpolate((i, j, ch) => source[i, j, ch], (ch, v) => target[x, y, ch] = v, ColorChannel.Alpha, sx, sy, 2, Linear);
        }

        // the n*n source pixels around (sx,sy), weighted by w of the distance and divided by the weights' sum
        private static void Interpolate(Func<int, int, ColorChannel, byte> get, Action<ColorChannel, byte> set,
            ColorChannel last, double sx, double sy, int n, Func<double, double> w)
        {
            // x0 is the leftmost tap, and taps are not clamped. With sx = 5.3 and n = 4 they are
            // columns 4 to 7, so the source must reach n/2 past floor(sx).
            int x0 = (int)Math.Floor(sx) - n / 2 + 1;
            int y0 = (int)Math.Floor(sy) - n / 2 + 1;
            double[] wx = new double[n];
            double[] wy = new double[n];
            double sumX = 0, sumY = 0, v;
            for (int i = 0; i < n; i++)
            {
                sumX += wx[i] = w(sx - x0 - i);
                sumY += wy[i] = w(sy - y0 - i);
            }
            for (ColorChannel ch = ColorChannel.Blue; ch <= last; ch++)
            {
                v = 0;
                for (int j = 0; j < n; j++)
                    for (int i = 0; i < n; i++)
                        v += get(x0 + i, y0 + j, ch) * wx[i] * wy[j];
                set(ch, ToByte(v / (sumX * sumY) + 0.5));
            }
        }

        private static double Linear(double t)
        {
            return Math.Max(0, 1 - Math.Abs(t));
        }

        private static double Cubic(double t, double a)
        {
            t = Math.Abs(t);
            // Keys cubic convolution: weight 1 at distance 0 and 0 at distances 1 and 2. a = -0.5
            // with t = 0.5 gives 0.5625.
            if (t <= 1) return (a + 2) * t * t * t - (a + 3) * t * t + 1;
            if (t < 2) return a * t * t * t - 5 * a * t * t + 8 * a * t - 4 * a;
            return 0;
        }

        private static double Lanczos2(double t)
        {
            if (t == 0) return 1;
            if (Math.Abs(t) >= 2) return 0;
            double p = Math.PI * t;
            // This is sinc(t)·sinc(t/2) written out. The t = 0 case above avoids 0/0.
            return 2 * Math.Sin(p) * Math.Sin(p / 2) / (p * p);
        }

        /// <summary>
        /// turn the whole picture by 'angle' degrees around (cx,cy); what the turn uncovers takes the background
        /// </summary>
        public static bool RotateAround(ref Bitmap b, double cx, double cy, double angle, Color background)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            angle = angle * Math.PI / 180;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double x3, y3;
            Bitmap b0 = (Bitmap)b.Clone();
            Graphics graph = Graphics.FromImage(b);
            graph.Clear(background);
            graph.Dispose();
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    x3 = (x - cx) * cos + (y - cy) * sin + cx;
                    y3 = (y - cy) * cos - (x - cx) * sin + cy;
                    // CopyPixel rounds by adding 0.5 and truncating, so this range keeps the
                    // rounded pixel inside the picture.
                    if (x3 > -0.5 & x3 < wi - 0.5 & y3 > -0.5 & y3 < hi - 0.5)
                        CopyPixel(d, c, x, y, x3, y3);
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// make b a 32bits copy, opaque inside the circles (center Red,Green and radius Blue)
        /// and of alpha 255-strength elsewhere
        /// </summary>
        public static bool ApplyBorderMask(ref Bitmap b, byte strength, params RgbTriple[] gs)
        {
            // Each triple's Red and Green give the circle's centre and Blue its radius. With no
            // triples, every pixel gets alpha 255 - strength.
            return SetAlpha(ref b, (d, x, y) => Array.Exists(gs, g => (x - g.Red) * (x - g.Red) + (y - g.Green) * (y - g.Green) <= g.Blue * g.Blue) ? (byte)255 : (byte)(255 - strength));
        }

        /// <summary>
        /// make b a 32bits copy, opaque inside the rectangles and of alpha 255-strength elsewhere
        /// </summary>
        public static bool ApplyBorderMask(ref Bitmap b, byte strength, params Rectangle[] rs)
        {
            return SetAlpha(ref b, (d, x, y) => Array.Exists(rs, r => r.Contains(x, y)) ? (byte)255 : (byte)(255 - strength));
        }

        /// <summary>
        /// make b a 32bits copy whose alpha is the curve through (xs[i],ys[i]) taken at the
        /// value of one channel (Bit0 blue, Bit1 green, Bit2 red); flat past its ends
        /// </summary>
        public static bool ApplyCurveLayer(ref Bitmap b, float[] xs, float[] ys, BitPosition channel)
        {
            if (xs.Length != ys.Length || xs.Length < 2 || channel > BitPosition.Bit2) return false;
            byte[] curve = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int k = 1;
                while (k < xs.Length - 1 && i > xs[k]) k++;
                // Clamping t makes the curve flat past both ends. xs {0,128,255}, ys {0,200,255}
                // and i = 64 give k = 1, t = 0.5 and a value of 100.
                double t = Math.Min(1, Math.Max(0, (i - xs[k - 1]) / (xs[k] - xs[k - 1])));
                curve[i] = ToByte(ys[k - 1] + t * (ys[k] - ys[k - 1]) + 0.5);
            }
            return SetAlpha(ref b, (d, x, y) => curve[d[x, y, (ColorChannel)channel]]);
        }

        // replace a 24bits b by a 32bits copy whose alpha at (x,y) is alpha(copy,x,y)
        private static bool SetAlpha(ref Bitmap b, Func<Argb32BitmapBuffer, int, int, byte> alpha)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            Bitmap b2 = new Bitmap(wi, hi, PixelFormat.Format32bppArgb);
            Graphics graph = Graphics.FromImage(b2);
            graph.DrawImage(b, 0, 0, wi, hi);
            graph.Dispose();
            Argb32BitmapBuffer d = new Argb32BitmapBuffer(b2);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                    d[x, y, ColorChannel.Alpha] = alpha(d, x, y);
            // The old bitmap is disposed and the ref replaced, so other references to it are dead
            // after success. On false, b is untouched.
            DisposeAll(d, b);
            b = b2;
            return true;
        }
    }
}
