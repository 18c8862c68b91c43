using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace ImageProcessing
{
    /// <summary>
    /// Image filters and effects for bitmaps.
    /// </summary>
    public static partial class ImageFilters
    {
        /// <summary>
        /// A per-pixel operation; 'param' carries its extra arguments.
        /// </summary>
        public delegate void PixelOperation(ref byte r, ref byte g, ref byte b, params double[] param);

        /// <summary>
        /// Clamp b to the range of a byte, 0 to 255.
        /// </summary>
        public static byte ToByte(int b)
        {
            // Clamps before casting, because a plain (byte) cast of an out-of-range int would
            // wrap: 300 gives 255, -4 gives 0 and 128 passes through. The channel sums in the
            // filters below rely on this to keep 200+100 from wrapping to 44.
            if(b<0)
                return 0;
            if(b>255)
                return 255;
            return (byte)b;
        }

        /// <summary>
        /// The same as ToByte(int b), but using double.
        /// </summary>
        public static byte ToByte(double b)
        {
            // Same clamping for double results; inside the range the cast truncates toward zero,
            // so 254.9 becomes 254 and 0.7 becomes 0. Callers that want rounding add 0.5 before
            // calling, as the Gamma table does.
            if(b<0)
                return 0;
            if(b>255)
                return 255;
            return (byte)b;
        }

        /// <summary>
        /// 由调用者保证參數是實現IDisposable接口的類
        /// </summary>
        /// <param name="o">IDisposable類的實例化變數</param>
        public static void DisposeAll(params IDisposable[] o)
        {
            // Disposes the arguments left to right; callers list each pixel buffer ahead of the
            // bitmap it was built on, so the buffer is finished with before that bitmap goes. The
            // early return only covers an empty call, where the loop would do nothing anyway; a
            // null entry would throw a NullReferenceException at its Dispose call.
            if (o.Length == 0) return;
            for(int i=0;i<o.Length;i++)
                o[i].Dispose();
        }

        /// <summary>
        /// Get the bitmap of a group of colors drawed as small rectangles.
        /// </summary>
        public static Bitmap CreatePaletteSwatch(Bitmap b)
        {
            // Draws one 10×10 cell per palette entry: entry i goes to column i%16 and row i/16,
            // offset by 3 pixels, so entry 37 lands in column 5, row 2, with its top-left corner
            // at (53,23). Sixteen cells make 160 pixels, which is why the grid runs from 3 to 163
            // inside the 167-pixel canvas.
            ColorPalette p = b.Palette;
            Bitmap bu = new Bitmap(167, 167, PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(bu);
            // Cells without a palette entry stay FloralWhite, so a palette with fewer than 256
            // colours leaves the trailing cells blank.
            graph.Clear(Color.FloralWhite);
            SolidBrush sb = new SolidBrush(Color.AliceBlue);
            Rectangle rec = new Rectangle(0, 0, 10, 10);
            for(int i=0;i<p.Entries.Length;i++)
            {
                // One brush is reused for every entry by changing its colour, instead of creating
                // and disposing a brush per cell.
                sb.Color=p.Entries[i];
                rec.X=3+i%16*10;
                rec.Y=3+i/16*10;
                graph.FillRectangle(sb,rec);
            }
            sb.Dispose();
            Pen pen = new Pen(Color.Silver,1);
            // Seventeen lines in each direction, 10 pixels apart, outline the 16×16 cells; they
            // are drawn after the fill so they sit on top.
            for(int i=0;i<17;i++)
                graph.DrawLine(pen,3,3+10*i,163,3+10*i);
            for(int i=0;i<17;i++)
                graph.DrawLine(pen,3+10*i,3,3+10*i,163);
            pen.Dispose();
            graph.Dispose();
            return bu;
        }

        /// <summary>
        /// turn a 256 color bmp to a gray version
        /// </summary>
        public static Boolean MakeGrayscalePalette(Bitmap b)
        {
            // Only 8-bit indexed bitmaps are handled, since only their palette decides the
            // colours; any other format returns false and is left as it is.
            if(b.PixelFormat!=PixelFormat.Format8bppIndexed)
                return false;
            ColorPalette p=b.Palette;
            // Entry i becomes the gray (i,i,i), so a pixel now shows the gray level equal to its
            // index value, not the brightness of the colour it had; the pixel data itself is not
            // touched.
            for(int i=0;i<p.Entries.Length;i++)
                p.Entries[i]=Color.FromArgb(i,i,i);
            // Bitmap.Palette hands out a copy, so the edited palette has to be assigned back for
            // the bitmap to use it.
            b.Palette=p;
            return true;
        }

        private static void InvertPixel(ref byte r,ref byte g, ref byte b,params double[] c1)
        {
            // Replaces each channel with its complement, e.g. 200 becomes 55; the extra parameters
            // are ignored, and applying it twice restores the pixel.
            r = (byte)(255 - r);
            g = (byte)(255 - g);
            b = (byte)(255 - b);
        }

        /// <summary>
        /// change a pixel of the bitmap to its opposite color 
        /// </summary>
        public static Boolean Invert(ref Bitmap b)
        {
            // The bitmap is passed on by ref, so any replacement ChangePixels makes reaches the
            // caller, and its result is returned as is.
            return ChangePixels(ref b, InvertPixel);
        }

        private static void GrayscalePixel(ref byte r,ref byte g, ref byte b,params double[] c1)
        {
            // The right-hand side is evaluated from the three incoming values before any of them
            // is overwritten. The weights 0.299, 0.587 and 0.114 sum to 1, so the result stays
            // within the byte range without clamping: pure red (255,0,0) gives 76.245, truncated
            // to 76, in all three channels.
            g=r=b=(byte)(r*0.299+g*0.587+b*0.114);
        }
        
        /// <summary>
        /// turn a 24bits bitmap to a gray version
        /// </summary>
        public static Boolean Grayscale(ref Bitmap b)
        {
            return ChangePixels(ref b, GrayscalePixel);
        }

        private static void AdjustBrightness(ref byte r,ref byte g, ref byte b,params double[] c1)
        {
            // c1[0] is a signed offset in channel units added to all three channels; ToByte
            // clamps, so with +51 a channel of 230 ends at 255 and with -51 a channel of 30 ends
            // at 0.
            r = ToByte(r+c1[0]);
            g = ToByte(g+c1[0]);
            b = ToByte(b+c1[0]);
        }

        /// <summary>
        /// check p in [0,2]
        /// </summary>
        public static Boolean Brightness(ref Bitmap b,double p)
        {
            // p is accepted in [0,2] and mapped to an offset of (p-1)·255: p=1 gives 0 and leaves
            // the image alone, p=0 gives -255 and turns every pixel black, p=2 gives +255 and
            // turns it white, and p=1.2 adds 51. Out-of-range values return false without calling
            // ChangePixels.
            if (p < 0 || p> 2) return false;
            p=(p-1)*255;
            return ChangePixels(ref b, AdjustBrightness, p);
        }

        private static void ScalePixel(ref byte r,ref byte g, ref byte b,params double[] c1)
        {
            // Each channel has its own factor: c1[0] for red, c1[1] for green, c1[2] for blue; a
            // factor of 1.5 turns 200 into 300, which ToByte clamps to 255.
            r = ToByte(r * c1[0]);
            g = ToByte(g * c1[1]);
            b = ToByte(b * c1[2]);
        }

        /// <summary>
        /// multiply each channel by its own factor
        /// </summary>
        public static Boolean ScaleChannels(ref Bitmap b, double blue, double green, double red)
        {
            // The public parameters come in blue, green, red order but are passed as red, green,
            // blue, matching the slots ScalePixel reads; passing them in declaration order would
            // scale the wrong channels.
            return ChangePixels(ref b, ScalePixel, red, green, blue);
        }

        private static void LookupPixel(ref byte r,ref byte g, ref byte b,params double[] c1)
        {
            // c1 is a 256-entry table indexed by the current channel value; the cast truncates,
            // and the table must already hold values within 0 to 255, since nothing here clamps.
            b=(byte)c1[b];
            g=(byte)c1[g];
            r=(byte)c1[r];
        }

        /// <summary>
        /// adjust the contrast
        /// </summary>
        public static Boolean Contrast(ref Bitmap b, double p)
        {
            // p must lie in [-1,1]. The slope (1+p)² is 1 at p=0 (no change), 4 at p=1 and 0.25 at
            // p=-0.5; at p=-1 it is 0 and every value maps to 127.5, truncated to 127.
            if(p>1||p<-1)
                return false;
            p=(1+p)*(1+p);
            double[] c1=new double[256];
            // The table stretches values about the midpoint 127.5 and clamps: with p=1 the entry
            // for 200 is 72.5·4+127.5 = 417.5, stored as 255, and the entry for 100 is
            // -27.5·4+127.5 = 17.5, stored as 17. Building it once turns the per-pixel work into
            // three lookups.
            for(int i=0;i<256;i++)
                c1[i]=ToByte((i-127.5)*p+127.5);
            return ChangePixels(ref b, LookupPixel, c1);
        }

        /// <summary>
        /// sharpen with a diagonal matrix
        /// </summary>
        public static Boolean Sharpen(ref Bitmap b,Boolean invert)
        {
            // The weights 2, -1 and -1 sum to zero, so a uniform area gives a weighted sum of 0
            // and only changes along the diagonal show. With invert set, Invert runs only when
            // ProcessWithMatrix succeeded, because && stops at the first false.
            int[,] w={{2,0,0},{0,-1,0},{0,0,-1}};

            if(invert)
                return ProcessWithMatrix(ref b,w,1,127) && Invert(ref b);
            else
                return ProcessWithMatrix(ref b,w,1,127);
        }

        /// <summary>
        /// sharpen around the center pixel
        /// </summary>
        public static Boolean SharpenCentered(ref Bitmap b,Boolean invert)
        {
            // Weights 1 and -1 sum to zero: the kernel takes the difference between the pixel and
            // its lower-right neighbour; invert works as in Sharpen.
            int[,] w={{0,0,0},{0,1,0},{0,0,-1}};

            if(invert)
                return ProcessWithMatrix(ref b,w,1,127) && Invert(ref b);
            else
                return ProcessWithMatrix(ref b,w,1,127);
        }

        /// <summary>
        /// diagonal sharpen
        /// </summary>
        public static Boolean DiagonalSharpen(ref Bitmap b,Boolean invert)
        {
            // Weights 4, -1, -1 and -2 sum to zero and sit on the centre and its right, lower and
            // lower-right neighbours, so a flat area again gives a weighted sum of 0.
            int[,] w={{0,0,0},{0,4,-1},{0,-1,-2}};
            if(invert)
                return ProcessWithMatrix(ref b,w,1,127) && Invert(ref b);
            else
                return ProcessWithMatrix(ref b,w,1,127);
        }

        /// <summary>
        /// 256 color bmp only, make a color transition of the palette
        /// </summary>
        public static Boolean DualToneGradient(Bitmap b, Color color1, Color color2)
        {
            // Works only on 8-bit indexed bitmaps, where rewriting the palette recolours the image
            // without touching pixel data; other formats return false.
            if(b.PixelFormat!=PixelFormat.Format8bppIndexed)
                return false;
            byte r1=color1.R;
            byte g1=color1.G;
            byte b1=color1.B;
            byte r2=color2.R;
            byte g2=color2.G;
            byte b2=color2.B;
            ColorPalette p=b.Palette;
            byte r,g,bl;
            for(int i=0;i<p.Entries.Length;i++)
            {
                // Linear ramp per channel in integer arithmetic: entry 0 gets color1 and entry 255
                // gets color2. For a red channel going from 0 to 255, entry 128 gets 0+255·128/255
                // = 128; when the target is darker the difference is negative and the division
                // truncates toward zero.
                r=(byte)(r1+(r2-r1)*i/255);
                g=(byte)(g1+(g2-g1)*i/255);
                bl=(byte)(b1+(b2-b1)*i/255);
                p.Entries[i]=Color.FromArgb(r,g,bl);
            }
            // The palette taken from the bitmap is a copy, so it is written back for the new
            // colours to take effect.
            b.Palette=p;
            return true;
        }

        /// <summary>
        /// using 'this' as center of matrix, the matrix is filled with 1s
        /// </summary>
        public static Boolean BoxBlur(ref Bitmap b,int p)
        {
            // Radii 1 to 10 are accepted; the work and the return value come from Blur.
            if(p<1||p>10)
                return false;
            return Blur(ref b, p);
        }

        private static void SepiaPixel(ref byte r,ref byte g, ref byte b,params double[] pArgs)
        {
            // pArgs is one array shared by every pixel; slots 4 to 6 receive the incoming red,
            // green and blue, because each new channel below needs all three old values and r is
            // overwritten before g and b are computed. Slots 0 to 2 are the cross-channel weights
            // and slot 3 the extra weight on a channel's own value.
            pArgs[4]=r;
            pArgs[5]=g;
            pArgs[6]=b;
            // Each output is a weighted sum of all three inputs. The coefficients of each row add
            // up to (0.3086+0.6094+0.082)·demi + light = demi + light = 1, so a gray pixel (v,v,v)
            // keeps its value and only coloured pixels change.
            r = ToByte(pArgs[4] * (pArgs[0] + pArgs[3]) + pArgs[5] * pArgs[1] + pArgs[6] * pArgs[2]);
            g = ToByte(pArgs[4] * pArgs[0] + pArgs[5] * (pArgs[1] + pArgs[3]) + pArgs[6] * pArgs[2]);
            b = ToByte(pArgs[4] * pArgs[0] + pArgs[5] * pArgs[1] + pArgs[6] * (pArgs[2] + pArgs[3]));
        }

        /// <summary>
        /// mixes the channels by the given percentage
        /// </summary>
        public static Boolean Sepia(ref Bitmap b, double p)
        {
            // p is a percentage: light = 1+p/100 and demi = -p/100. p=0 gives light 1 and zero
            // weights, the identity. p=-100 gives light 0 and weights 0.3086, 0.6094 and 0.082,
            // turning every pixel into that weighted gray. Positive p, such as the 40 PaintStrokes
            // uses, pushes channels away from that gray: light 1.4 and weights -0.12344, -0.24376
            // and -0.0328.
            double light=1+p/100;
            double demi=1-light;
            double red=0.3086*demi;
            double green=0.6094*demi;
            double blue=0.082*demi;
            // Seven slots: four weights set here and three scratch slots that SepiaPixel fills per
            // pixel.
            double[] args=new double[7];
            args[0]=red;
            args[1]=green;
            args[2]=blue;
            args[3]=light;
            return ChangePixels(ref b,SepiaPixel,args);
        }

        private static void ClampedLookupPixel(ref byte r,ref byte g, ref byte b,params double[] pArgs)
        {
            // Like LookupPixel, but each table value goes through ToByte, so values outside 0 to
            // 255 are clamped and fractions truncated.
            b=ToByte(pArgs[b]);
            g=ToByte(pArgs[g]);
            r=ToByte(pArgs[r]);
        }

        /// <summary>
        /// gamma correction with the exponent 1/p
        /// </summary>
        public static Boolean Gamma(ref Bitmap b, double p)
        {
            // Table of (i/255)^(1/p)·255, plus 0.5 so the truncation in ToByte rounds to nearest,
            // capped at 255. For p=2 the entry for 64 is about 127.75+0.5 = 128.25, stored as 128,
            // so p above 1 brightens mid-tones and p below 1 darkens them; 0 stays 0 and 255 stays
            // 255.
            double[] X=new Double[256];
            for(int i=0;i<256;i++)
            {
                X[i]=Math.Min(255,Math.Pow(i/255.0,1/p)*255.0+0.5);
            }
            return ChangePixels(ref b,ClampedLookupPixel,X);
        }

        /// <summary>
        /// scale the picture by 'scale' using the given interpolation
        /// </summary>
        public static Bitmap Resize(Bitmap b,float scale,InterpolationMode mode)
        {
            // The new size is the scaled size truncated to whole pixels, e.g. 101·0.5 gives 50,
            // while DrawImage gets the exact float rectangle (50.5 wide), so a fractional edge
            // column falls outside the new bitmap. The result keeps the source pixel format,
            // belongs to the caller, and the source is not modified.
            int wi=b.Width;
            int hi=b.Height;
            Bitmap bu=new Bitmap((int)(wi*scale),(int)(hi*scale),b.PixelFormat);
            Graphics graph=Graphics.FromImage(bu);
            graph.InterpolationMode=mode;
            graph.DrawImage(b,new RectangleF(0,0,wi*scale,hi*scale));
            graph.Dispose();
            return bu;
        }

        /// <summary>
        /// For each channel, finds the most frequent of 16 brightness bins around the pixel
        /// and uses the average of the values in that bin.
        /// </summary>
        public static Boolean MajorityFilter(ref Bitmap b, int e)
        {
            // Only 24-bit RGB is handled. The window is (2e+1)×(2e+1) pixels around each pixel,
            // clipped at the borders, so with e=1 a corner pixel sees four pixels and an inner one
            // nine.
            if(b.PixelFormat!=PixelFormat.Format24bppRgb)
                return false;
            int wi=b.Width;
            int hi=b.Height;
            int[] histR=new int[16];
            int[] histG=new int[16];
            int[] histB=new int[16];
            // Reading from a clone keeps every window based on unfiltered pixels; reading from b
            // would let already filtered pixels leak into later windows.
            Bitmap b0=(Bitmap)b.Clone();
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for(int y=0;y<hi;y++)
            {
                for(int x=0;x<wi;x++)
                {
                    int maxR=-1,maxG=-1,maxB=-1;
                    int binR=0,binG=0,binB=0;
                    // Histograms are cleared per pixel; value>>4 puts 0–15 in bin 0 and 240–255 in
                    // bin 15.
                    for(int k=0;k<=15;k++)
                        histR[k]=histG[k]=histB[k]=0;
                    for(int y2=y-e;y2<=y+e;y2++)
                    {
                        for(int x2=x-e;x2<=x+e;x2++)
                        {
                            if(y2<0 | y2>hi-1 | x2<0 | x2>wi-1)
                                continue;
                            c.SetPixelOffsets(x2,y2);
                            histR[c.Red>>4]++;
                            histG[c.Green>>4]++;
                            histB[c.Blue>>4]++;
                        }
                    }
                    // Picks the fullest bin per channel; the maxima start at -1 so the first bin
                    // always counts, and the strict < keeps the lowest bin on ties. Example: red
                    // values 10, 12 and 200 put two values in bin 0 and one in bin 12, so bin 0
                    // wins.
                    for(int k=0;k<=15;k++)
                    {
                        if(maxR<histR[k])
                        {
                            maxR=histR[k];
                            binR=k;
                        }
                        if(maxG<histG[k])
                        {
                            maxG=histG[k];
                            binG=k;
                        }
                        if(maxB<histB[k])
                        {
                            maxB=histB[k];
                            binB=k;
                        }
                    }
                    // A second pass over the same window averages only the values in the winning
                    // bin: for the example above (10+12)/2 = 11. For e of 0 or more the centre
                    // pixel lies in its own window, so the winning bin holds at least one value
                    // and the divisors below are at least 1.
                    int sumR=0,sumG=0,sumB=0;
                    int countR=0,countG=0,countB=0;
                    for(int y2=y-e;y2<=y+e;y2++)
                    {
                        for(int x2=x-e;x2<=x+e;x2++)
                        {
                            if(y2<0 | y2>hi-1 | x2<0 | x2>wi-1)
                                continue;
                            c.SetPixelOffsets(x2,y2);
                            if(c.Red>>4==binR)
                            {
                                sumR+=c.Red;
                                countR++;
                            }
                            if(c.Green>>4==binG)
                            {
                                sumG+=c.Green;
                                countG++;
                            }
                            if(c.Blue>>4==binB)
                            {
                                sumB+=c.Blue;
                                countB++;
                            }
                        }
                    }
                    d.SetPixelOffsets(x,y);
                    d.Red=(byte)(sumR/countR);
                    d.Green=(byte)(sumG/countG);
                    d.Blue=(byte)(sumB/countB);
                }
            }
            // The buffers go before b0, the clone c reads from.
            DisposeAll(d,c,b0);
            return true;
        }

        /// <summary>
        /// rotate the image by the given angle, the new corners are filled with 'background'
        /// </summary>
        public static Bitmap Rotate(Bitmap b,float angle,
            Color background)
        {
            // Pads the picture by one background pixel on each side (width+2, height+2) before
            // turning it, so the rotated edges have background pixels next to them.
            int wi=b.Width+2;
            int hi=b.Height+2;
            PixelFormat pixel;
            // Color equality also compares the known-colour identity, so only Color.Transparent
            // itself selects 32-bit ARGB, letting the uncovered corners stay transparent; other
            // backgrounds keep the source format.
            if (background == Color.Transparent)
                pixel = PixelFormat.Format32bppArgb;
            else
                pixel = b.PixelFormat;
            Bitmap b0 = new Bitmap(wi,hi,pixel);
            Graphics graph = Graphics.FromImage(b0);
            graph.Clear(background);
            graph.DrawImageUnscaled(b,1,1);
            graph.Dispose();
            GraphicsPath p=new GraphicsPath();
            p.AddRectangle(new RectangleF(0,0,wi,hi));
            Matrix m=new Matrix();
            m.Rotate(angle);
            // GetBounds with the rotation matrix yields the axis-aligned box of the rotated padded
            // rectangle. Example: a 10×4 picture pads to 12×6; at 90 degrees its corners map to
            // (0,0), (0,12), (-6,12) and (-6,0), so the box is X=-6, Y=0, 6 wide and 12 high.
            RectangleF rect=p.GetBounds(m);
            // The path and matrix are only needed for the bounds and are released at once.
            DisposeAll(p, m);
            // Sizes are truncated, so a box 20.7 wide gives a 20-pixel bitmap.
            int width = (int)rect.Width;
            int height = (int)rect.Height;
            Bitmap b2 = new Bitmap(width, height, pixel);
            graph = Graphics.FromImage(b2);
            graph.Clear(background);
            // Both transforms are prepended, so a drawn point is rotated first and then shifted by
            // (-X,-Y); in the example above the rotated picture spanning x from -6 to 0 is moved
            // to 0 to 6 and fills the new bitmap.
            graph.TranslateTransform(-rect.X, -rect.Y);
            graph.RotateTransform(angle);
            graph.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graph.DrawImageUnscaled(b0, 0, 0);
            graph.Dispose();
            // b0 was only the padded intermediate; the caller owns the returned bitmap and still
            // owns b.
            b0.Dispose();
            return b2;
        }

        /// <summary>
        /// laplacian effect
        /// </summary>
        public static Boolean Laplacian(ref Bitmap b,Boolean invert)
        {
            // Four-neighbour Laplacian: centre 4 and the four edge neighbours -1, summing to zero,
            // so flat areas give 0.
            int[,] w={{0,-1,0},{-1,4,-1},{0,-1,0}};

            if(invert)
                return ProcessWithMatrix(ref b,w,1,127) && Invert(ref b);
            else
                return ProcessWithMatrix(ref b,w,1,127);
        }

        /// <summary>
        /// HSL -> RGB; hue in 0-360, saturation and lightness in 0-255.
        /// </summary>
        public static void HslToRgb(int hue,int saturation, int lightness, out byte new_r,out byte new_g,out byte new_b)
        {
            // Saturation and lightness are scaled to 0..1; q and p become the highest and lowest
            // channel levels, and each channel reads a hue shifted by +120 (red), 0 (green) or
            // -120 (blue) degrees.
            int h;
            double sat = saturation / 255.0;
            double lum = lightness / 255.0;
            double q;
            double newR, newG, newB;

            // Zero saturation gives a gray of the given lightness, with hue ignored.
            if (saturation == 0)
            {
                newR = newG = newB = lum;
            }
            else
            {
                // q is the highest channel value and p = 2·lum - q the lowest, so their mean
                // equals the lightness.
                if (lum <= 0.5)
                {
                    q = lum * (1.0 + sat);
                }
                else
                {
                    q = lum * (1.0 - sat) + sat;
                }
                double p = 2.0 * lum - q;
                // The shifted hue is wrapped once, so hue is expected within 0 to 359. The ramp
                // rises from p to q over [0,60), holds q over [60,180), falls back over [180,240)
                // and holds p beyond; green and blue below use the same ramp.
                h = hue + 120;
                if(h>=360) h -= 360;
                if (h < 60)
                {
                    newR = p + (q - p) * h / 60.0;
                }
                else if (h < 180)
                {
                    newR = q;
                }
                else if (h < 240)
                {
                    newR = p + (q - p) * (240 - h) / 60.0;
                }
                else
                {
                    newR = p;
                }

                h = hue;
                if (h < 60)
                {
                    newG = p + (q - p) * h / 60.0;
                }
                else if (h < 180)
                {
                    newG = q;
                }
                else if (h < 240)
                {
                    newG = p + (q - p) * (240 - h) / 60.0;
                }
                else
                {
                    newG = p;
                }

                // Blue reads the hue 120 degrees back, wrapped once into 0..359.
                h = hue - 120;
                if(h<0) h += 360;
                if (h < 60)
                {
                    newB = p + (q - p) * h / 60.0;
                }
                else if (h < 180)
                {
                    newB = q;
                }
                else if (h < 240)
                {
                    newB = p + (q - p) * (240 - h) / 60.0;
                }
                else
                {
                    newB = p;
                }


            }

            // Scaling by 255 truncates. Example: hue 0, saturation 128, lightness 100 gives lum ≈
            // 0.392, q ≈ 0.589 and p ≈ 0.195; red reads hue 120 and gets q, green reads 0 and blue
            // reads 240, both getting p, so the result is (150,49,49).
            new_r = (byte)(newR * 255);
            new_g = (byte)(newG * 255);
            new_b = (byte)(newB * 255);
        }

        /// <summary>
        /// RGB -> HSL; hue in 0-360, saturation and lightness in 0-255.
        /// </summary>
        public static void RgbToHsl(byte R,byte G, byte B,out int hue,out int saturation, out int lightness)
        {
            double fR, fG, fB;
            // Channels are scaled to 0..1; lightness below is the mean of the largest and smallest
            // of them.
            fR = R / 255.0;
            fG = G / 255.0;
            fB = B / 255.0;

            double H, S, L;

            double fmaxValue = Math.Max(Math.Max(fR, fG), fB);
            double fminValue = Math.Min(Math.Min(fR, fG), fB);

            double delta = fmaxValue - fminValue;

            L = (fmaxValue + fminValue) / 2;
            double cr, cg, cb;

            // Nearly equal channels mean a gray: hue and saturation are 0, which also keeps the
            // divisions by the spread below from dividing by zero.
            if (delta < 0.000001)
                H = S = 0;
            else
            {
                // The spread is divided by max+min for dark colours and by 2-max-min for light
                // ones, giving 0..1 in both halves.
                if (L <= 0.5)
                {
                    S = (fmaxValue - fminValue) / (fmaxValue + fminValue);
                }
                else
                {
                    S = (fmaxValue - fminValue) / (2 - fmaxValue - fminValue);
                }

                // cr, cg and cb measure how far each channel sits below the maximum, scaled by the
                // spread; the branch for the largest channel turns them into a sector position
                // (red max gives -1..1, green 2±1, blue 4±1), and multiplying by 60 gives degrees.
                cr = (fmaxValue - fR) / (fmaxValue - fminValue);
                cg = (fmaxValue - fG) / (fmaxValue - fminValue);
                cb = (fmaxValue - fB) / (fmaxValue - fminValue);

                // Ties go to the first test, so a colour with R=G as maximum is handled as red.
                if (fmaxValue == fR)
                {
                    H = cb - cg;
                }
                else if (fmaxValue == fG)
                {
                    H = 2.0 + cr - cb;
                }
                else
                {
                    H = 4.0 + cg - cr;
                }
                H = H * 60.0;
                // Red-dominant colours with more blue than green come out negative and are moved
                // into 0..360.
                if (H < 0)
                {
                    H = H + 360;
                }
            }
            // Casts truncate. Example: (255,0,0) has max 1, min 0, L = 0.5, S = 1, cr = 0, cg = cb
            // = 1 and H = 0, so the result is hue 0, saturation 255, lightness 127.
            hue = (int)H;
            saturation = (int)(S * 255);
            lightness = (int)(L * 255);
        }

        /// <summary>
        /// outline detection
        /// </summary>
        public static Boolean  OutlineDetect(ref Bitmap b ,Boolean invert)
        {
            // Eight-neighbour Laplacian: centre 8 minus each of the eight neighbours, summing to
            // zero.
            int[,] w={{-1,-1,-1},{-1,8,-1},{-1,-1,-1}};
            if(invert)
                return ProcessWithMatrix(ref b,w,1,127) && Invert(ref b);
            else
                return ProcessWithMatrix(ref b,w,1,127);
        }

        /// <summary>
        /// median filter
        /// </summary>
        public static Boolean MedianFilter(ref Bitmap b, int e)
        {
            // Only 24-bit RGB and radii 1 to 5 are accepted, so a window holds at most 11×11 = 121
            // values and the three arrays are sized for a full window.
            if(b.PixelFormat!=PixelFormat.Format24bppRgb)
                return false;
            if(e>5||e<1)
                return false;

            int wi = b.Width;
            int hi = b.Height;
            int size=(2*e+1)*(2*e+1);
            int demi=size/2;
            byte[] red=new byte[size];
            byte[] green=new byte[size];
            byte[] blue=new byte[size];
            int count;
            
            // The clone is read and b written, so each median uses unfiltered neighbours.
            Bitmap b2 = (Bitmap)b.Clone();
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);

            //using standard sort algorithm to find the intermediate value for all three channels
            for (int y = 0; y < hi; y++)
            {
                for (int x = 0; x < wi; x++)
                {
                    count = 0;
                    for (int i = y - e; i <= y + e; i++)
                    {
                        for (int j = x - e; j <= x + e; j++)
                        {
                            if(j<0 | j >wi-1 | i<0 | i>hi-1)
                                continue;
                            c.SetPixelOffsets(j, i);
                            red[count] = c.Red;
                            green[count] = c.Green;
                            blue[count] = c.Blue;
                            count++;
                        }
                    }
                    // Only the first count slots are sorted; slots beyond them may still hold
                    // values from an earlier, larger window.
                    Array.Sort(red,0,count);
                    Array.Sort(green,0,count);
                    Array.Sort(blue,0,count);
                    // Both branches pick index count/2: for a full window that is size/2, e.g. 4
                    // of 9 for e=1, and a corner with e=1 has 4 values and takes index 2, the
                    // upper of the two middle ones. Each channel is sorted on its own, so the
                    // output can combine channels from different pixels.
                    if(count==size)
                        count=demi;
                    else
                        count/=2;
                    d.SetPixelOffsets(x, y);
                    d.Red = red[count];
                    d.Green = green[count];
                    d.Blue = blue[count];
                }
            }
            DisposeAll(d,c,b2);
            return true;
        }

        private static void HueShiftPixel(ref byte r,ref byte g, ref byte b,params double[] pArgs)
        {
            // pArgs[0] holds the shift in degrees. RgbToHsl yields hues below 360 and HueShift
            // limits the shift to ±359, so a single wrap brings the sum back into the range
            // HslToRgb reads.
            int h,s,l;
            RgbToHsl(r,g,b,out h,out s,out l);
            h+=(int)pArgs[0];
            if(h>360)
                h-=360;
            if(h<0)
                h+=360;
            HslToRgb(h,s,l,out r,out g,out b);
        }

        /// <summary>
        /// shift the hue by the given degrees (-359 to 359)
        /// </summary>
        public static Boolean HueShift(ref Bitmap b, int degrees)
        {
            // The shift must lie between -359 and 359 and travels to HueShiftPixel as the single
            // extra parameter.
            if(degrees<-359 | degrees>359)
                return false;
            return ChangePixels(ref b,HueShiftPixel,degrees);
        }

        private static void SaturatePixel(ref byte r,ref byte g, ref byte b,params double[] pArgs)
        {
            // Adds pArgs[0] to the lightness component l, clamped to 0..255, keeps hue and
            // saturation, and converts back.
            int h,s,l;
            RgbToHsl(r,g,b,out h,out s,out l);
            l=ToByte(l+pArgs[0]);
            HslToRgb(h,s,l,out r,out g,out b);
        }

        /// <summary>
        /// change the third HSL component by the given percentage
        /// </summary>
        public static Boolean Saturate(ref Bitmap b, int percent)
        {
            // percent is turned into lightness units: 20 gives 51 and -20 gives -51; no range
            // check is made here, and the per-pixel clamp keeps l within 0..255.
            double amount=255.0*percent/100;
            return ChangePixels(ref b,SaturatePixel,amount);
        }

        /// <summary>
        /// rotate the picture around its center by 'angle' degrees, using the given way to copy pixels
        /// </summary>
        public static void Swirl(ref Bitmap b, double angle, Color background, Phase mode)
        {
            // The source is copied into a canvas with a 2-pixel background margin (k), so sampling
            // positions just outside the picture still read background; the target is then
            // cleared, so pixels that receive no source stay background.
            int wi=b.Width;
            int hi=b.Height;
            int k=2;
            double cx=wi/2.0;
            double cy=hi/2.0;
            angle=angle*Math.PI/180;
            double dist,ang,x3,y3;
            Bitmap b2=new Bitmap(wi+k*2,hi+k*2,b.PixelFormat);
            Graphics graph=Graphics.FromImage(b2);
            graph.Clear(background);
            graph.DrawImageUnscaled(b,k,k);
            graph.Dispose();
            graph=Graphics.FromImage(b);
            graph.Clear(background);
            graph.Dispose();
            RgbBitmapBuffer c=new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d=new RgbBitmapBuffer(b);
            for(int y=0;y<hi;y++)
            {
                for(int x=0;x<wi;x++)
                {
                    // Inverse mapping: each target pixel is put in polar form about the centre and
                    // reads the source at the same distance and an angle reduced by 'angle'. At 90
                    // degrees, the point 10 pixels right of the centre reads the point 10 pixels
                    // above it, so the picture turns clockwise on screen.
                    dist=Math.Sqrt((x-cx)*(x-cx)+(y-cy)*(y-cy));
                    ang=Math.Atan2(y-cy,x-cx);
                    ang-=angle;
                    x3=dist*Math.Cos(ang)+cx;
                    y3=dist*Math.Sin(ang)+cy;
                    // Positions strictly between -1 and the width or height pass; shifted by k
                    // they lie inside the padded copy with at least one background pixel beyond
                    // the picture edge on every side.
                    if(x3>-1 & x3<wi & y3>-1 & y3<hi)
                    {
                        x3+=k;
                        y3+=k;
                        // mode picks one of the copy routines; a value not listed copies nothing,
                        // leaving the background.
                        switch(mode)
                        {
                            case Phase.First:
                                CopyPixel(d,c,x,y,x3,y3);
                                break;
                            case Phase.Second:
                                CopyPixel2(d,c,x,y,x3,y3);
                                break;
                            case Phase.Third:
                                CopyPixel3(d,c,x,y,x3,y3);
                                break;
                            case Phase.Fourth:
                                CopyPixel4(d,c,x,y,x3,y3);
                                break;
                            case Phase.Fifth:
                                CopyPixel5(d,c,x,y,x3,y3);
                                break;
                            case Phase.Sixth:
                                CopyPixel6(d,c,x,y,x3,y3);
                                break;
                        }
                    }
                }
            }
            // b is changed in place and nothing is returned; only the buffers and the padded copy
            // are released.
            DisposeAll(d,c,b2);
        }

        /// <summary>
        /// copy the source pixel nearest to (sx,sy) to (x,y) of the target
        /// </summary>
        public static void CopyPixel(RgbBitmapBuffer target, RgbBitmapBuffer source, int x, int y, double sx, double sy)
        {
            // Rounds to the nearest source pixel by adding 0.5 and truncating: (3.4, 7.6) reads
            // (3, 8). Truncation goes toward zero, so -0.7 also reads column 0; the caller must
            // keep the position inside the source buffer, as the padded copies do.
            int x2=(int)(sx+0.5);
            int y2=(int)(sy+0.5);
            target.SetPixelOffsets(x,y);
            source.SetPixelOffsets(x2,y2);
            target.Red=source.Red;
            target.Green=source.Green;
            target.Blue=source.Blue;
        }

        /// <summary>
        /// adds the channels of b2 to b, both of the same size
        /// </summary>
        public static bool AddBitmaps(Bitmap b,Bitmap b2,Quality mode)
        {
            // Both bitmaps must be 24-bit RGB and the same size, or false is returned with nothing
            // changed; b2 is only read.
            if(b.PixelFormat!=PixelFormat.Format24bppRgb) return false;
            if(b2.PixelFormat!=PixelFormat.Format24bppRgb) return false;
            int w=b.Width;
            int h=b.Height;
            if(b2.Width!=w||b2.Height!=h) return false;
            RgbBitmapBuffer c2=new RgbBitmapBuffer(b2);
            RgbBitmapBuffer c=new RgbBitmapBuffer(b);
            int x,y;

            // Sums are clamped per channel, so 200+100 gives 255. The OnlyRed, OnlyGreen and
            // OnlyBlue cases add one channel and leave the other two; a mode not listed adds
            // nothing but still returns true.
            switch (mode)
            {
                case Quality.RGB:
                    for (y = 0; y < h; y++)
                        for (x = 0; x < w; x++)
                        {
                            c2.SetPixelOffsets(x, y);
                            c.SetPixelOffsets(x, y);
                            c.Red = ToByte(c.Red + c2.Red);
                            c.Green = ToByte(c.Green + c2.Green);
                            c.Blue = ToByte(c.Blue + c2.Blue);
                        }
                    break;
                case Quality.OnlyRed:
                    for (y = 0; y < h; y++)
                        for (x = 0; x < w; x++)
                        {
                            c2.SetPixelOffsets(x, y);
                            c.SetPixelOffsets(x, y);                            
                            c.Red = ToByte(c.Red + c2.Red);
                        }
                    break;
                case Quality.OnlyGreen:
                    for (y = 0; y < h; y++)
                        for (x = 0; x < w; x++)
                        {
                            c2.SetPixelOffsets(x, y);
                            c.SetPixelOffsets(x, y);                            
                            c.Green = ToByte(c.Green + c2.Green);
                        }
                    break;
                case Quality.OnlyBlue:
                    for (y = 0; y < h; y++)
                        for (x = 0; x < w; x++)
                        {
                            c2.SetPixelOffsets(x, y);
                            c.SetPixelOffsets(x, y);                            
                            c.Blue = ToByte(c.Blue + c2.Blue);
                        }
                    break;
            }
            DisposeAll(c,c2); 
            return true;
        }

        /// <summary>
        /// add bitmap2 to bitmap1, and the top-left corner of bitmap2 is set to (x,y) of bitmap1
        /// </summary>
        public static bool AddBitmaps(Bitmap b, Bitmap b2,
            Quality mode,int tarX,int tarY)
        {
            // Same clamped sums, but b2 is placed with its top-left corner at (tarX,tarY) and only
            // the overlap with b is visited.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if(b2.PixelFormat!=PixelFormat.Format24bppRgb) return false;

            Rectangle r1 = new Rectangle(0, 0, b.Width, b.Height);
            Rectangle r2 = new Rectangle(tarX, tarY, b2.Width, b2.Height);
            // No overlap is not an error: b stays unchanged and true is returned.
            if (!r1.IntersectsWith(r2)) return true;
            // r1 becomes the overlap in b's coordinates; the loops walk it and read b2 at the
            // position minus the offset. Example: b 100×100 and b2 50×50 at (80,-10) overlap at x
            // 80..99, y 0..39, and b's pixel (85,5) adds b2's pixel (5,15).
            r1.Intersect(r2);
            int left = r1.X;
            int top = r1.Y;
            int right = left + r1.Width;
            int bottom = top + r1.Height;
            RgbBitmapBuffer c2 = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer c1 = new RgbBitmapBuffer(b);
            int x, y;

            switch (mode)
            {
                case Quality.RGB:
                    for (y = top; y < bottom; y++)
                        for (x = left; x < right; x++)
                        {
                            c2.SetPixelOffsets(x - tarX, y - tarY);
                            c1.SetPixelOffsets(x, y);
                            c1.Red = ToByte(c1.Red + c2.Red);
                            c1.Green = ToByte(c1.Green + c2.Green);
                            c1.Blue = ToByte(c1.Blue + c2.Blue);
                        }
                    break;
                case Quality.OnlyRed:
                    for (y = top; y < bottom; y++)
                        for (x = left; x < right; x++)
                        {
                            c2.SetPixelOffsets(x - tarX, y - tarY);
                            c1.SetPixelOffsets(x, y);
                            c1.Red = ToByte(c1.Red + c2.Red);
                        }
                    break;
                case Quality.OnlyGreen:
                    for (y = top; y < bottom; y++)
                        for (x = left; x < right; x++)
                        {
                            c2.SetPixelOffsets(x - tarX, y - tarY);
                            c1.SetPixelOffsets(x, y);
                            c1.Green = ToByte(c1.Green + c2.Green);
                        }
                    break;
                case Quality.OnlyBlue:
                    for (y = top; y < bottom; y++)
                        for (x = left; x < right; x++)
                        {
                            c2.SetPixelOffsets(x - tarX, y - tarY);
                            c1.SetPixelOffsets(x, y);
                            c1.Blue = ToByte(c1.Blue + c2.Blue);
                        }
                    break;
            }
            DisposeAll(c1, c2);
            return true;
        }

        /// <summary>
        /// draw a part of the bitmap with the given opacity
        /// </summary>
        public static void DrawWithColorMatrix(Graphics g,Bitmap b,float mul,
            int x,int y,Rectangle rec)
        {
            int width=rec.Width;
            int height=rec.Height;
            // A new ColorMatrix is the identity; Matrix33 scales alpha only, so mul 0.5 draws the
            // part at half opacity and mul 1 draws it unchanged.
            ColorMatrix cm=new ColorMatrix();
            cm.Matrix33=mul;
            ImageAttributes im=new ImageAttributes();
            im.SetColorMatrix(cm);
            // The source rectangle rec is drawn at (x,y) at its own size in pixel units, so
            // nothing is scaled; only the attributes are released, the Graphics stays with the
            // caller.
            g.DrawImage(b,new Rectangle(x,y,width,height),rec.Left,rec.Top,
                width,height,GraphicsUnit.Pixel,im);
            im.Dispose();

        }

        /// <summary>
        /// draw the whole bitmap with the given opacity
        /// </summary>
        public static void DrawWithColorMatrix(Graphics g, Bitmap b, float mul,
            int x, int y)
        {
            // Draws the whole bitmap by passing its full bounds as the source rectangle.
            Rectangle rec = new Rectangle(0, 0, b.Width, b.Height);
            DrawWithColorMatrix(g, b, mul, x, y, rec);
        }

        /// <summary>
        /// blend b2 onto b at (x,y) with a sine-shaped weight
        /// </summary>
        public static bool BlendImages(Bitmap b,Bitmap b2,int x,int y)
        {
            // Both must be 24-bit RGB; unlike AddBitmaps they may differ in size, and rows and
            // columns of b2 that fall outside b are skipped.
            if(b.PixelFormat!=PixelFormat.Format24bppRgb) return false;
            if(b2.PixelFormat!=PixelFormat.Format24bppRgb) return false;
            int w=b.Width;
            int h=b.Height;
            int w2=b2.Width;
            int h2=b2.Height;
            double pos;

            RgbBitmapBuffer c1=new RgbBitmapBuffer(b);
            RgbBitmapBuffer c2=new RgbBitmapBuffer(b2);
            for(int j=0;j<h2;j++)
            {
                if(j+y<0|j+y>h-1) continue;
                for(int i=0;i<w2;i++)
                {
                    if(i+x<0|i+x>w-1) continue;
                    // The weight of b2 is sin(πj/h2)·sin(πi/w2): 0 along b2's top and left edges,
                    // near 0 at the right and bottom, 1 at its centre. For a 100×100 b2, the
                    // centre (50,50) takes b2 alone and (25,50) takes 0.707 of b2 and 0.293 of b;
                    // the casts truncate.
                    pos=Math.Sin(j*Math.PI/h2)*Math.Sin(i*Math.PI/w2);
                    c1.SetPixelOffsets(i+x,j+y);
                    c2.SetPixelOffsets(i,j);
                    c1.Red=(byte)((1-pos)*c1.Red+pos*c2.Red);
                    c1.Green=(byte)((1-pos)*c1.Green+pos*c2.Green);
                    c1.Blue=(byte)((1-pos)*c1.Blue+pos*c2.Blue);
                }
            }
            DisposeAll(c2,c1);
            return true;
        }

        /// <summary>
        /// sobel edge detection
        /// </summary>
        public static bool SobelEdge(ref Bitmap b, bool invert)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi=b.Width;
            int hi=b.Height;
            // The kernels are indexed [x offset, y offset], so matrix gives the right column minus
            // the left (weights 1, 2, 1) and matrix2 the bottom row minus the top; only their
            // combined magnitude is used.
            int[,] matrix={{-1,-2,-1},{0,0,0},{1,2,1}};
            int[,] matrix2={{-1,0,1},{-2,0,2},{-1,0,1}};
            int i,j;
            double MR,MG,MB;        
            double mr,mg,mb;
            // Reads from a clone so each magnitude uses unfiltered neighbours.
            Bitmap b0=(Bitmap)b.Clone();
            RgbBitmapBuffer c=new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d=new RgbBitmapBuffer(b);
            for(int y=0;y<hi;y++)
                for(int x=0;x<wi;x++)
                {
                    MR=MG=MB=mr=mg=mb=0;
                    for(int y2=y-1;y2<=y+1;y2++)
                        for(int x2=x-1;x2<=x+1;x2++)
                        {
                            j=x2-x+1;
                            i=y2-y+1;
                            int x3=x2;
                            int y3=y2;
                            // A neighbour outside the bitmap is replaced by the current pixel's
                            // column or row, so at the left edge the missing column repeats the
                            // centre column.
                            if(x2<0|x2>wi-1) x3=x;
                            if(y2<0|y2>hi-1) y3=y;
                            c.SetPixelOffsets(x3,y3);
                            MR+=c.Red*matrix2[j,i];
                            MG+=c.Green*matrix2[j,i];
                            MB+=c.Blue*matrix2[j,i];
                            mr+=c.Red*matrix[j,i];
                            mg+=c.Green*matrix[j,i];
                            mb+=c.Blue*matrix[j,i];
                        }
                    d.SetPixelOffsets(x,y);
                    // The magnitude sqrt(Gx²+Gy²) is clamped: a flat area gives 0, and a vertical
                    // step from 0 to 255 gives 255·(1+2+1) = 1020 in one direction, clamped to
                    // 255.
                    d.Red = ToByte(Math.Sqrt(MR*MR+mr*mr));
                    d.Green = ToByte(Math.Sqrt(MG*MG+mg*mg));
                    d.Blue = ToByte(Math.Sqrt(MB*MB+mb*mb));
                }
            DisposeAll(d,c,b0);
            // With invert set, the result of Invert is returned; the edge image has been written
            // either way.
            return invert ? Invert(ref b): true;
        }

        /// <summary>
        /// a checkerboard of t*t squares in two colors; with 'random' the first
        /// color is replaced by random dark colors
        /// </summary>
        public static Bitmap CreateCheckerboard(int wi,int hi,int t,
            Color c1,Color c2,bool random)
        {
            // One extra square across and down covers a partial square at the right and bottom;
            // the parts beyond the bitmap are clipped by the drawing.
            int across = wi / t+1;
            int down = hi / t+1;            //number of squares across and down
            SolidBrush brush1 = new SolidBrush(c1);
            SolidBrush brush2 = new SolidBrush(c2);
            SolidBrush brush;
            byte red,green,blue;
            Random rand=new Random();
            Rectangle rec=new Rectangle(0,0,t,t);
            Bitmap b=new Bitmap(wi,hi,PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(b);
            for (int x = 0; x < across; x++)
                for (int y = 0; y < down; y++)
                {
                    rec.X = t * x;
                    rec.Y = t * y;
                    // Squares whose column plus row is even get the first colour (or a random
                    // one), the others c2, so the square at (0,0) is c1 and the one at (1,0) is
                    // c2.
                    if ((x+y) % 2 == 0)
                    {
                        if (random)
                        {
                            // Draws three random bytes until their sum is at most 330, an average
                            // of 110 per channel, so random squares stay dark; each gets its own
                            // short-lived brush.
                            do
                            {
                                red = (byte)rand.Next(256);
                                blue = (byte)rand.Next(256);
                                green = (byte)rand.Next(256);
                            } while (red + blue + green > 330);
                            brush = new SolidBrush(Color.FromArgb(red,blue,green));
                            graph.FillRectangle(brush, rec);
                            brush.Dispose();
                        }
                        else
                        {
                            // brush1 and brush2 are shared across squares and disposed once after
                            // the loop.
                            brush = brush1;
                            graph.FillRectangle(brush, rec);
                        }
                    }
                    else
                    {
                        brush = brush2;
                        graph.FillRectangle(brush, rec);
                    }
                }
            graph.Dispose();
            brush2.Dispose();
            brush1.Dispose();
            return b;
        }

        /// <summary>
        /// default is black, white
        /// </summary>
        public static Bitmap CreateCheckerboard(int wi, int hi, int t)
        {
            // Black and white squares of side t, without random colours.
            return CreateCheckerboard(wi, hi, t, Color.Black, Color.White,false);
        }

        /// <summary>
        /// random is false
        /// </summary>
        public static Bitmap CreateCheckerboard(int wi,int hi,int t,Color c1,Color c2)
        {
            // Caller-chosen colours, no random squares.
            return CreateCheckerboard(wi, hi, t, c1, c2,false);
        }

        /// <summary>
        /// average of the quadrant around the pixel with the smallest color range
        /// </summary>
        public static bool MinRangeSmooth(ref Bitmap b,int m)
        {
            // Only 24-bit RGB and m from 1 to 10. Each pixel has four (m+1)×(m+1) quadrants
            // sharing it as a corner (upper-left, upper-right, lower-right, lower-left); size is
            // their pixel count, 9 for m=2.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (m < 1 || m > 10) return false;
            int wi = b.Width;
            int hi = b.Height;
            int size=(m+1)*(m+1);
            int[] range=new int[4];
            Point[] pos=new Point[4];
            // Used to test a quadrant's far corner: Rectangle.Contains treats the right and bottom
            // edges as outside, so a corner must lie at x ≤ wi-2 and y ≤ hi-2.
            Rectangle rect=new Rectangle(0,0,wi-1,hi-1);
            int[] x1=new int[4];
            int[] x2=new int[4];
            int[] y1=new int[4];
            int[] y2=new int[4];
            int MaxR,MinR,MaxG,MinG,MaxB,MinB;
            int temp;
            // The clone is read for ranges and averages; results go into b.
            Bitmap b0=(Bitmap)b.Clone();
            RgbBitmapBuffer c1=new RgbBitmapBuffer(b0);
            RgbBitmapBuffer c2=new RgbBitmapBuffer(b);
            for(int y=0;y<hi;y++)
            {
                for(int x=0;x<wi;x++)
                {
                    // pos[k] is the corner opposite the pixel; x1..x2 and y1..y2 bound the
                    // quadrant, both ends included.
                    pos[0].X=x-m;
                    pos[0].Y=y-m;
                    x1[0]=x-m; x2[0]=x;
                    y1[0]=y-m; y2[0]=y;

                    pos[1].X=x+m;
                    pos[1].Y=y-m;
                    x1[1]=x; x2[1]=x+m;
                    y1[1]=y-m; y2[1]=y;

                    pos[2].X=x+m;
                    pos[2].Y=y+m;
                    x1[2]=x; x2[2]=x+m;
                    y1[2]=y; y2[2]=y+m;

                    pos[3].X=x-m;
                    pos[3].Y=y+m;
                    x1[3]=x-m; x2[3]=x;
                    y1[3]=y; y2[3]=y+m;
                    
                    // A quadrant that does not fit keeps the sentinel 1000, above the largest
                    // possible range of 3·255 = 765; a range is the sum of the three channel
                    // spreads.
                    for(int k=0;k<=3;k++)
                    {
                        range[k]=1000;
                        if(rect.Contains(pos[k]))
                        {
                            MaxG=MaxR=MaxB=0;
                            MinG=MinR=MinB=255;
                            for(int x3=x1[k];x3<=x2[k];x3++)
                                for(int y3=y1[k];y3<=y2[k];y3++)
                                {
                                    c1.SetPixelOffsets(x3,y3);
                                    if(c1.Red>MaxR) MaxR=c1.Red;
                                    if(c1.Red<MinR) MinR=c1.Red;
                                    if(c1.Green>MaxG) MaxG=c1.Green;
                                    if(c1.Green<MinG) MinG=c1.Green;
                                    if(c1.Blue>MaxB) MaxB=c1.Blue;
                                    if(c1.Blue<MinB) MinB=c1.Blue;
                                }
                            range[k]=(MaxR-MinR)+(MaxG-MinG)+(MaxB-MinB);
                        }
                    }
                    temp=1000;
                    int a=0;
                    // The smallest range wins; the strict < keeps the lowest index on ties, so the
                    // upper-left quadrant is preferred.
                    for(int i=0;i<=3;i++)
                    {
                        if(range[i]<temp)
                        {
                            temp=range[i];
                            a=i;
                        }
                    }
                    if(temp==1000) continue;   //no whole quadrant inside: keep the pixel
                    int sumR=0;
                    int sumB=0;
                    int sumG=0;
                    // Mean of the chosen quadrant in integer division by its full pixel count: m=1
                    // sums four pixels and divides by 4.
                    for(int x3=x1[a];x3<=x2[a];x3++)
                        for(int y3=y1[a];y3<=y2[a];y3++)
                        {
                            c1.SetPixelOffsets(x3,y3);
                            sumR+=c1.Red;
                            sumG+=c1.Green;
                            sumB+=c1.Blue;
                        }
                    c2.SetPixelOffsets(x,y);
                    c2.Red=ToByte(sumR/size);
                    c2.Green=ToByte(sumG/size);
                    c2.Blue=ToByte(sumB/size);
                }
            }
            DisposeAll(c2,c1,b0);
            return true;
        }

        /// <summary>
        /// wave effect, 'width' is the width of a wave and 'period' its period
        /// </summary>
        public static bool DrawWaves(ref Bitmap b,State mode,int width,int period)
        {
            // Only 24-bit RGB, width 5..20 and period 5..60. The speed table gives, for each row
            // phase within a period, the half-width of the band drawn around each column line;
            // speed2 holds the same values rounded for sampling.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (width<5 | width>20) return false;
            if (period<5 | period> 60) return false;
            int wi=b.Width;
            int hi=b.Height;
            double a=width;              //W
            double M=period;              //T
            double[] speed=new double[period];   //speed[i]
            int[] speed2=new int[period];        //speed[i]
            int i2;
            for(i2=0;i2<period;i2++)
            {
                // Profiles, with W the width and T the period: Level is W for the first half and 0
                // for the second; Level_2 rises from 0 to W at T/2 and falls back; Sin_1 rises
                // over the first sixth, holds W until T/2 and falls to 0 at 2T/3; Sin_2 is the
                // Level_2 triangle plus a sine ripple of W/8. A mode not listed leaves the table
                // at 0.
                switch(mode)
                {
                    case State.Level:
                        if(i2<M/2)
                            speed[i2]=a;
                        else 
                            speed[i2]=0;
                        break;
                    case State.Level_2:
                        if(i2<M/2)
                            speed[i2]=a*i2*2/M;
                        else
                            speed[i2]=a*2-a*i2*2/M;
                        break;
                    case State.Sin_1:
                        if(i2<M/6)
                            speed[i2]=a*i2*6/M;
                        else if(i2<M/2)
                            speed[i2]=a;
                        else if(i2<M*2/3)
                            speed[i2]=a*4-a*i2*6/M;
                        else 
                            speed[i2]=0;
                        break;
                    case State.Sin_2:                          
                        if(i2<M/2)
                            speed[i2]=a*i2*2/M-(a/8)*Math.Sin(i2*4/M*Math.PI);
                        else 
                            speed[i2]=a*2-a*i2*2/M+(a/8)*Math.Sin((i2-M/2)*4/M*Math.PI);
                        break;
                }
                // Rounded half-widths, so 7.5 becomes 8.
                speed2[i2]=(int)(speed[i2]+0.5);
            }
            Boolean reverse=false;
            // Averages come from the clone while lines are drawn onto b, so drawn lines do not
            // feed later averages.
            Bitmap b2=(Bitmap)b.Clone();
            Graphics graph=Graphics.FromImage(b);
            graph.SmoothingMode=SmoothingMode.AntiAlias;
            Pen pen=new Pen(Color.Black,1);
            RgbBitmapBuffer c1=new RgbBitmapBuffer(b2);
            // Column lines sit every width pixels, including one just past the right edge; reverse
            // flips per column, so neighbouring columns use complementary widths, speed for one
            // and width minus speed for the next.
            for(int x=0;x<wi-1+width;x+=width)
            {
                reverse=!reverse;
                // Rows run up to hi-2, so the last row keeps its pixels. Each row averages the
                // clone's pixels within the rounded half-width and draws an antialiased line of
                // that colour with the unrounded half-width. Example: width 10, period 20, Level:
                // in the first column rows 0–9 of each period get half-width 10 and rows 10–19 a
                // zero-length line; the next column is the other way round.
                for(int j=0;j<hi-1;j++)
                {
                    int count=0;
                    int B=0,G=0,R=0,y1;
                    int a1=j%period;
                    double cx;
                    if(reverse)
                    {
                        y1=speed2[a1];
                        cx=speed[a1];
                    }else{
                        y1=width-speed2[a1];
                        cx=a-speed[a1];
                    }
                    for(int i1=x-y1;i1<=x+y1;i1++)
                    {
                        if(i1<0|i1>wi-1) continue;
                        c1.SetPixelOffsets(i1,j);
                        R+=c1.Red;
                        G+=c1.Green;
                        B+=c1.Blue;
                        count++;
                    }
                    // A band wholly outside the bitmap has no pixels to average and draws nothing.
                    if(count!=0)
                    {
                        R/=count;
                        G/=count;
                        B/=count;
                        pen.Color=Color.FromArgb(R,G,B);
                        graph.DrawLine(pen,(float)(x-cx),j,(float)(x+cx),j);
                    }
                }
            }//for i
            // c1 is released before b2, the clone it reads.
            c1.Dispose();
            pen.Dispose();
            graph.Dispose();
            b2.Dispose();
            return true;
        }

        /// <summary>
        /// median of the quadrant around the pixel with the smallest color range
        /// </summary>
        public static bool SortedMedianFilter(ref Bitmap b,int radius)
        {
            // Same four-quadrant choice as MinRangeSmooth, but the chosen quadrant's per-channel
            // median replaces the pixel instead of its mean.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (radius < 1 || radius > 10) return false;
            int wi=b.Width;
            int hi=b.Height;
            int size=(radius+1)*(radius+1);
            int[] range=new int[4];
            Point[] pos=new Point[4];
            Rectangle rect=new Rectangle(0,0,wi-1,hi-1);
            int[] x1=new int[4];
            int[] x2=new int[4];
            int[] y1=new int[4];
            int[] y2=new int[4];
            int MaxR,MinR,MaxG,MinG,MaxB,MinB;
            // Sized for one full quadrant, (radius+1)²; a chosen quadrant always lies inside the
            // bitmap, so every slot is filled before sorting.
            byte [] datax=new byte[size];
            byte [] datay=new byte[size];
            byte [] dataz=new byte[size];
            // Middle index of the sorted quadrant: 2 of 4 values for radius 1, the upper of the
            // two middle ones, and 4 of 9 for radius 2.
            int pos2=size/2;
            Bitmap b0=(Bitmap)b.Clone();
            RgbBitmapBuffer c1=new RgbBitmapBuffer(b0);
            RgbBitmapBuffer c2=new RgbBitmapBuffer(b);

            for(int y=0;y<hi;y++)
            {
                for(int x=0;x<wi;x++)
                {
                    pos[0].X=x-radius;
                    pos[0].Y=y-radius;
                    x1[0]=x-radius; x2[0]=x;
                    y1[0]=y-radius; y2[0]=y;

                    pos[1].X=x+radius;
                    pos[1].Y=y-radius;
                    x1[1]=x; x2[1]=x+radius;
                    y1[1]=y-radius; y2[1]=y;

                    pos[2].X=x+radius;
                    pos[2].Y=y+radius;
                    x1[2]=x; x2[2]=x+radius;
                    y1[2]=y; y2[2]=y+radius;

                    pos[3].X=x-radius;
                    pos[3].Y=y+radius;
                    x1[3]=x-radius; x2[3]=x;
                    y1[3]=y; y2[3]=y+radius;
                    for(int i=0;i<=3;i++)
                    {
                        range[i]=1000;
                        if(rect.Contains(pos[i]))
                        {
                            MaxG=MaxR=MaxB=0;
                            MinG=MinR=MinB=255;
                            for(int x3=x1[i];x3<=x2[i];x3++)
                                for(int y3=y1[i];y3<=y2[i];y3++)
                                {
                                    c1.SetPixelOffsets(x3,y3);
                                    if(c1.Red>MaxR) MaxR=c1.Red;
                                    if(c1.Red<MinR) MinR=c1.Red;
                                    if(c1.Green>MaxG) MaxG=c1.Green;
                                    if(c1.Green<MinG) MinG=c1.Green;
                                    if(c1.Blue>MaxB) MaxB=c1.Blue;
                                    if(c1.Blue<MinB) MinB=c1.Blue;
                                }
                            range[i]=(MaxR-MinR)+(MaxG-MinG)+(MaxB-MinB);
                        }
                    }//find the small space

                    int min=1000;
                    int k=0;
                    for(int i=0;i<=3;i++)
                    {
                        if(range[i]<min)
                        {
                            min=range[i];
                            k=i;
                        }
                    }//find the min space
                    if(min==1000) continue;   //no whole quadrant inside: keep the pixel

                    int ix=0;
                    for(int x3=x1[k];x3<=x2[k];x3++)
                        for(int y3=y1[k];y3<=y2[k];y3++)
                        {
                            c1.SetPixelOffsets(x3,y3);
                            datax[ix]=c1.Red;
                            datay[ix]=c1.Green;
                            dataz[ix]=c1.Blue;
                            ix++;
                        }

                    // Each channel is sorted on its own, so the result can mix channels from
                    // different pixels.
                    Array.Sort(datax);
                    Array.Sort(datay);
                    Array.Sort(dataz);
                    
                    c2.SetPixelOffsets(x,y);
                    c2.Red=datax[pos2];
                    c2.Green=datay[pos2];
                    c2.Blue=dataz[pos2];
                }
            }
            DisposeAll(c2,c1,b0);
            return true;
        }

        /// <summary>
        /// average of the most frequent brightness bin in the quadrant with the smallest color range
        /// </summary>
        public static bool ModeFilter(ref Bitmap b,int radius)
        {
            // Same quadrant choice again; inside the chosen quadrant each channel takes the mean
            // of its most frequent 16-value bin, as MajorityFilter does for a square window.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (radius < 1 || radius > 10) return false;
            int wi=b.Width;
            int hi=b.Height;
            int[] range=new int[4];
            Point[] pos=new Point[4];
            Rectangle rect=new Rectangle(0,0,wi-1,hi-1);
            int[] x1=new int[4];
            int[] x2=new int[4];
            int[] y1=new int[4];
            int[] y2=new int[4];
            int MaxR,MinR,MaxG,MinG,MaxB,MinB,i;
            int[] datax=new int[16];
            int[] datay=new int[16];
            int[] dataz=new int[16];
            int maxcountx,maxcounty,maxcountz;
            Bitmap b0=(Bitmap)b.Clone();
            RgbBitmapBuffer c1=new RgbBitmapBuffer(b0);
            RgbBitmapBuffer c2=new RgbBitmapBuffer(b);

            for(int y=0;y<hi;y++)
            {
                for(int x=0;x<wi;x++)
                {
                    pos[0].X=x-radius;
                    pos[0].Y=y-radius;
                    x1[0]=x-radius; x2[0]=x;
                    y1[0]=y-radius; y2[0]=y;

                    pos[1].X=x+radius;
                    pos[1].Y=y-radius;
                    x1[1]=x; x2[1]=x+radius;
                    y1[1]=y-radius; y2[1]=y;

                    pos[2].X=x+radius;
                    pos[2].Y=y+radius;
                    x1[2]=x; x2[2]=x+radius;
                    y1[2]=y; y2[2]=y+radius;

                    pos[3].X=x-radius;
                    pos[3].Y=y+radius;
                    x1[3]=x-radius; x2[3]=x;
                    y1[3]=y; y2[3]=y+radius;

                    for(i=0;i<=3;i++)
                    {
                        range[i]=1000;
                        if(rect.Contains(pos[i]))
                        {
                            MaxG=MaxR=MaxB=0;
                            MinG=MinR=MinB=255;
                            for(int x3=x1[i];x3<=x2[i];x3++)
                                for(int y3=y1[i];y3<=y2[i];y3++)
                                {
                                    c1.SetPixelOffsets(x3,y3);
                                    if(c1.Red>MaxR) MaxR=c1.Red;
                                    if(c1.Red<MinR) MinR=c1.Red;
                                    if(c1.Green>MaxG) MaxG=c1.Green;
                                    if(c1.Green<MinG) MinG=c1.Green;
                                    if(c1.Blue>MaxB) MaxB=c1.Blue;
                                    if(c1.Blue<MinB) MinB=c1.Blue;
                                }
                            range[i]=(MaxR-MinR)+(MaxG-MinG)+(MaxB-MinB);
                        }
                    }//find the small space

                    int min=1000;
                    int k=0;
                    for(int j=0;j<=3;j++)
                    {
                        if(range[j]<min)
                        {
                            min=range[j];
                            k=j;
                        }
                    }//find the min space
                    if(min==1000) continue;   //no whole quadrant inside: keep the pixel

                    maxcountz=maxcountx=maxcounty=-1;
                    int j2;
                    // Histograms are cleared per pixel; value/16 gives bins 0..15.
                    for(j2=0;j2<=15;j2++)
                        datax[j2]=datay[j2]=dataz[j2]=0;
                    for(int x3=x1[k];x3<=x2[k];x3++)
                        for(int y3=y1[k];y3<=y2[k];y3++)
                        {
                            c1.SetPixelOffsets(x3,y3);
                            datax[c1.Red/16]++;
                            datay[c1.Green/16]++;
                            dataz[c1.Blue/16]++;
                        }//count

                    int binx=0;
                    int biny=0;
                    int binz=0;
                    // Fullest bin per channel; the strict < keeps the lowest bin on ties.
                    for(j2=0;j2<=15;j2++)
                    {
                        if(maxcountx<datax[j2])
                        {
                            maxcountx=datax[j2];
                            binx=j2;
                        }
                        if(maxcounty<datay[j2])
                        {
                            maxcounty=datay[j2];
                            biny=j2;
                        }
                        if(maxcountz<dataz[j2])
                        {
                            maxcountz=dataz[j2];
                            binz=j2;
                        }
                    }//find the most frequent bins
                    int totalx=0,totaly=0,totalz=0;
                    int countx=0,county=0,countz=0;
                    // Averages the values in the winning bin, which holds at least one pixel, so
                    // the divisors below are at least 1. Example: green values 30, 40, 41 and 100
                    // fall in bins 1, 2, 2 and 6; bin 2 wins and the result is (40+41)/2 = 40.
                    for(int x3=x1[k];x3<=x2[k];x3++)
                        for(int y3=y1[k];y3<=y2[k];y3++)
                        {
                            c1.SetPixelOffsets(x3,y3);
                            if(c1.Red/16==binx)
                            { totalx+=c1.Red;countx++;}
                            if(c1.Green/16==biny)
                            { totaly+=c1.Green;county++;}
                            if(c1.Blue/16==binz)
                            { totalz+=c1.Blue;countz++;}
                        }//count
                    c2.SetPixelOffsets(x,y);
                    c2.Red=(byte)(totalx/countx);
                    c2.Green=(byte)(totaly/county);
                    c2.Blue=(byte)(totalz/countz);
                }
            }
            DisposeAll(c2,c1,b0);
            return true;
        }

        /// <summary>
        /// apply a border and put the result on a background of color cl
        /// </summary>
        public static bool AddBorder(ref Bitmap b, Color cl,
            byte strength,params RgbTriple[] gs)
        {
            // ApplyBorderMask works on b first, and its false ends the call with false. After it,
            // b is drawn over a new 24-bit bitmap cleared to cl, so any partly transparent pixels
            // it leaves are blended with cl and the result has no alpha.
            if (!ApplyBorderMask(ref b, strength, gs))
                return false;
            Bitmap b2 = new Bitmap(b.Width, b.Height,PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(cl);
            graph.DrawImageUnscaled(b, 0, 0);
            graph.Dispose();
            // The old bitmap is disposed and the ref receives the new one, so other references to
            // the old bitmap must not be used afterwards.
            b.Dispose();
            b = b2;
            return true;
        }

        /// <summary>
        /// same as above
        /// </summary>
        public static bool AddRectBorders(ref Bitmap b, Color cl,
            byte strength,params Rectangle[] rs)
        {
            // Same flow as AddBorder, with rectangles handed to ApplyBorderMask.
            if (!ApplyBorderMask(ref b, strength, rs))
                return false;
            Bitmap b2 = new Bitmap(b.Width, b.Height,PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(cl);
            graph.DrawImageUnscaled(b, 0, 0);
            graph.Dispose();
            b.Dispose();
            b = b2;
            return true;
        }

        /// <summary>
        /// apply curves to a copy, make the bitmap gray and draw the copy over it
        /// </summary>
        public static bool ApplyCurves(ref Bitmap b, float[] xs, float[] ys, BitPosition channel)
        {
            // The curves go into a clone; if ApplyCurveLayer fails, the clone is disposed and b is
            // left untouched.
            Bitmap b2 = b.Clone() as Bitmap;
            if (!ApplyCurveLayer(ref b2, xs, ys, channel))
            {
                b2.Dispose();
                return false;
            }
            // b is turned gray and the curved clone drawn over it, so the gray shows only where
            // the clone's pixels are not fully opaque; the result of Grayscale is not checked.
            Grayscale(ref b);
            Graphics graph = Graphics.FromImage(b);
            graph.DrawImageUnscaled(b2, 0, 0);
            graph.Dispose();
            b2.Dispose();
            return true;
        }

        /// <summary>
        /// bulge around (cx,cy)
        /// </summary>
        public static bool Bulge(ref Bitmap b, double strength, int cx, int cy, Color background)
        {
            // Only 24-bit RGB and non-negative strength. A centre of (0,0) stands for the middle
            // of the picture, so the exact top-left corner cannot be chosen as centre.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (strength < 0) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 2;
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            // As in Swirl, a copy with a 2-pixel background margin is read and b is cleared, so
            // unmapped pixels end up in the background colour.
            Bitmap b2 = new Bitmap(wi + k * 2, hi + k * 2, b.PixelFormat);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(background);
            graph.DrawImageUnscaled(b, k, k);
            graph.Dispose();
            graph = Graphics.FromImage(b);
            graph.Clear(background);
            graph.Dispose();
            // RectangleF.Contains accepts x from -1 up to, not including, wi, and likewise for y;
            // after the k shift every accepted position lies inside the padded copy.
            RectangleF rect = new RectangleF(-1, -1, wi + 1, hi + 1);
            double dist, ang, x3, y3;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx);
                    // The source distance is sqrt(dist·strength). With strength 100, a pixel 25
                    // from the centre reads at 50, one at 100 reads at 100 and one at 400 reads at
                    // 200: within a radius equal to strength the picture is squeezed toward the
                    // centre, beyond it enlarged.
                    x3 = Math.Sqrt(dist * strength) * Math.Cos(ang) + cx;
                    y3 = Math.Sqrt(dist * strength) * Math.Sin(ang) + cy;
                    if (rect.Contains((float)x3, (float)y3))
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixel3(d, c, x, y, x3, y3);
                    }
                }
            DisposeAll(d, c, b2);
            return true;
        }

        /// <summary>
        /// pinch around (cx,cy), strength in percent
        /// </summary>
        public static bool Pinch(ref Bitmap b, double strength, int cx, int cy, Color background)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (strength < 0) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 2;
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            Bitmap b2 = new Bitmap(wi + k * 2, hi + k * 2, b.PixelFormat);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(background);
            graph.DrawImageUnscaled(b, k, k);
            graph.Dispose();
            graph = Graphics.FromImage(b);
            graph.Clear(background);
            graph.Dispose();
            RectangleF rect = new RectangleF(-1, -1, wi + 1, hi + 1);
            double dist, ang, x3, y3;
            // Same frame as Bulge, with strength read as a percentage.
            double factor = strength / 100;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    // dist holds the squared distance, so the source lies at factor times the
                    // square of the true distance. With strength 1 (factor 0.01), a pixel 10 from
                    // the centre reads at 1 and one at 200 reads at 400; the fixed circle is at
                    // 1/factor = 100 pixels, inside it the centre is enlarged, outside it the
                    // picture squeezed.
                    dist = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                    ang = Math.Atan2(y - cy, x - cx);
                    x3 = factor * dist * Math.Cos(ang) + cx;
                    y3 = factor * dist * Math.Sin(ang) + cy;
                    if (rect.Contains((float)x3, (float)y3))
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixel3(d, c, x, y, x3, y3);
                    }
                }
            DisposeAll(d, c, b2);
            return true;
        }

        /// <summary>
        /// blur along the rays from (cx,cy)
        /// </summary>
        public static bool RadialBlur(ref Bitmap b, double strength, int cx, int cy)
        {
            // Only 24-bit RGB. Unlike the other centred effects, (0,0) is taken literally as the
            // centre.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            double dist, r2, ang;
            int steps, red, green, blue, x3, y3, count;
            Bitmap b0 = b.Clone() as Bitmap;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx);
                    // The number of steps grows with the distance: strength 1 at distance 50 gives
                    // 5; pixels with fewer than one step, near the centre, keep their value.
                    steps = (int)(strength * dist * 0.1);
                    if (steps < 1) continue;
                    red = green = blue = count = 0;
                    // Samples steps+1 positions along the same ray, from steps pixels closer to
                    // the centre up to the pixel's own distance, skipping those off the bitmap,
                    // and averages what was sampled; truncation to int places each sample on a
                    // pixel.
                    for (int i = -steps; i <= 0; i++)
                    {
                        r2 = dist + i;
                        x3 = (int)(r2 * Math.Cos(ang) + cx);
                        y3 = (int)(r2 * Math.Sin(ang) + cy);
                        if (x3 < 0 | x3 > wi - 1 | y3 < 0 | y3 > hi - 1) continue;
                        c.SetPixelOffsets(x3, y3);
                        red += c.Red;
                        green += c.Green;
                        blue += c.Blue;
                        count++;
                    }
                    d.SetPixelOffsets(x, y);
                    d.Red = (byte)(red / count);
                    d.Green = (byte)(green / count);
                    d.Blue = (byte)(blue / count);
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// blur along circles around (cx,cy)
        /// </summary>
        public static bool SpinBlur(ref Bitmap b, double strength, int cx, int cy)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            // Here (0,0) again means the middle of the picture.
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            double dist, ang, ang2;
            int steps, red, green, blue, x3, y3, count;
            Bitmap b0 = b.Clone() as Bitmap;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx);
                    // Steps grow with the square root of the distance: strength 2 at distance 100
                    // gives 20 steps, i.e. 21 samples 0.007 radians apart, an arc of 0.14 radians
                    // (about 8 degrees) onward from the pixel's own angle.
                    steps = (int)(Math.Sqrt(dist) * strength);
                    if (steps < 1) continue;
                    red = green = blue = count = 0;
                    for (int i = 0; i <= steps; i++)
                    {
                        ang2 = ang + 0.007 * i;
                        x3 = (int)(dist * Math.Cos(ang2) + cx);
                        y3 = (int)(dist * Math.Sin(ang2) + cy);
                        if (x3 < 0 | x3 > wi - 1 | y3 < 0 | y3 > hi - 1) continue;
                        c.SetPixelOffsets(x3, y3);
                        red += c.Red;
                        green += c.Green;
                        blue += c.Blue;
                        count++;
                    }
                    d.SetPixelOffsets(x, y);
                    d.Red = (byte)(red / count);
                    d.Green = (byte)(green / count);
                    d.Blue = (byte)(blue / count);
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// map the picture onto a half cylinder
        /// </summary>
        public static bool Spherize(ref Bitmap b, Color background)
        {
            // Only 24-bit RGB. The picture is stretched to a square of side max(width,height) with
            // a 3-pixel background margin, mapped row by row, then stretched back to its own size
            // into b.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 3;
            int size = Math.Max(wi, hi);
            RectangleF rect = new RectangleF(-1, -1, size + 1, size + 1);
            Bitmap b1 = new Bitmap(size + k * 2, size + k * 2, PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(b1);
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graph.Clear(background);
            graph.DrawImage(b, k, k, size, size);
            graph.Dispose();
            Bitmap b2 = new Bitmap(size, size, PixelFormat.Format24bppRgb);
            graph = Graphics.FromImage(b2);
            graph.Clear(background);
            graph.Dispose();
            double root, x3, y3;
            double half = size / 2.0;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b1);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b2);
            // Row 0 is not mapped and stays background.
            for (int y = 1; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // root is the half-length of the chord at row y of the circle of radius half
                    // centred in the square. x3 spreads that chord over the full width: for size
                    // 100 at y=10 root is 30, so x=50 reads 50, x=79 reads about 98.3 and x=80
                    // reads 100, outside rect, leaving background; the picture ends up inside a
                    // disc.
                    root = Math.Sqrt(2 * half * y - y * y);
                    if (root == 0)
                        x3 = 0;
                    else
                        x3 = half * (x - half) / root + half;
                    y3 = y;
                    if (rect.Contains((float)x3, (float)y3))
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixel3(d, c, x, y, x3, y3);
                    }
                }
            // Buffers and the padded square are released before b is cleared to the background and
            // receives the result scaled back to its width and height.
            DisposeAll(d, c, b1);
            graph = Graphics.FromImage(b);
            graph.Clear(background);
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graph.DrawImage(b2, 0, 0, wi, hi);
            graph.Dispose();
            b2.Dispose();
            return true;
        }

        /// <summary>
        /// swirl around (cx,cy), 'times' is the turn per pixel of distance
        /// </summary>
        public static bool Ripple(ref Bitmap b, double times, int cx, int cy, Color background)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 2;
            // Centre default and padding as in Bulge; pixels whose source falls outside keep the
            // background.
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            Bitmap b2=new Bitmap(wi+k*2,hi+k*2,b.PixelFormat);
            Graphics graph=Graphics.FromImage(b2);
            graph.Clear(background);
            graph.DrawImageUnscaled(b,k,k);
            graph.Dispose();
            graph=Graphics.FromImage(b);
            graph.Clear(background);
            graph.Dispose();
            RectangleF rect=new RectangleF(-1,-1,(wi+1),(hi+1));
            RgbBitmapBuffer c=new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d=new RgbBitmapBuffer(b);
            double dist,ang,x3,y3;
            for(int y2=0;y2<hi;y2++)
                for(int x2=0;x2<wi;x2++)
                {
                    dist=Math.Sqrt((x2-cx)*(x2-cx)+(y2-cy)*(y2-cy));
                    ang=Math.Atan2(y2-cy,x2-cx);
                    // The angle grows with the distance: times 0.01 turns a pixel 100 away by 1
                    // radian and one 200 away by 2, so the picture twists into a spiral while the
                    // centre stays put.
                    ang+=times*dist;
                    x3=dist*Math.Cos(ang)+cx;
                    y3=dist*Math.Sin(ang)+cy;
                    if(rect.Contains((float)x3,(float)y3))
                    {
                        x3+=k;
                        y3+=k;
                        CopyPixel2(d, c, x2, y2, x3, y3);
                    }
                }
            DisposeAll(d, c, b2);
            return true;
        }

        /// <summary>
        /// blur a part
        /// </summary>
        public static bool BlurRegion(ref Bitmap b,int rad,Rectangle rec)
        {
            // Copies rec into its own bitmap, blurs that copy with Blur (its result is not
            // checked) and draws it back at rec's corner; the blur only sees pixels inside rec, so
            // the region is not mixed with its surroundings.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (rad < 1 | rad > 30) return false;
            Bitmap b2=new Bitmap(rec.Width,rec.Height,PixelFormat.Format24bppRgb);
            Graphics graph=Graphics.FromImage(b2);
            graph.DrawImage(b,0,0,rec,GraphicsUnit.Pixel);
            graph.Dispose();
            Blur(ref b2,rad);
            graph=Graphics.FromImage(b);
            graph.DrawImageUnscaled(b2,rec.Left,rec.Top);
            graph.Dispose();
            b2.Dispose();
            return true;
        }

        /// <summary>
        /// pixels outside the radius around (cx,cy) take the color from the circle's edge
        /// </summary>
        public static bool Whirl(ref Bitmap b, double cx, double cy, double radius)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            // (0,0) means the middle of the picture. The clone is read without padding, and b
            // keeps a pixel unless a source is found for it.
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2.0;
                cy = hi / 2.0;
            }
            Bitmap b0 = (Bitmap)b.Clone();
            RectangleF rect = new RectangleF(0, 0, wi - 1, hi - 1);
            double dist, ang, x3, y3;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y2 = 0; y2 < hi; y2++)
                for (int x2 = 0; x2 < wi; x2++)
                {
                    dist = Math.Sqrt((x2 - cx) * (x2 - cx) + (y2 - cy) * (y2 - cy));
                    // Pixels inside the radius are untouched; each pixel outside reads the point
                    // on the circle at its own angle. Example: radius 50 about (100,100), the
                    // pixel (200,100) takes the colour at (150,100).
                    if (dist < radius) continue;
                    dist = radius;
                    ang = Math.Atan2(y2 - cy, x2 - cx);
                    x3 = dist * Math.Cos(ang) + cx;
                    y3 = dist * Math.Sin(ang) + cy;
                    // rect accepts x from 0 to below wi-1, so where the circle crosses the picture
                    // edge those outer pixels are left as they are.
                    if (rect.Contains((float)x3, (float)y3))
                        CopyPixel2(d, c, x2, y2, x3, y3);
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// blur that averages in an exponential space within a circle
        /// </summary>
        public static bool LogBlur(ref Bitmap b, int radius, int base_pixel)
        {
            // Only 24-bit RGB, radius 1..30 and base_pixel 0..20.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi=b.Width;
            int hi=b.Height;
            if((radius<1)|(radius>30)) return false;
            if ((base_pixel < 0)|(base_pixel > 20)) return false;

            Bitmap b1 = (Bitmap)b.Clone();
            byte[,] redmap=new byte[radius*2+1,radius*2+1];
            byte[,] greenmap = new byte[radius * 2 + 1, radius * 2 + 1];
            byte[,] bluemap = new byte[radius * 2 + 1, radius * 2 + 1];

            // The masks mark the disc of the given radius inside the (2r+1)×(2r+1) square with 1
            // and its corners with 0; all three channels use identical masks.
            for(int i=0;i<radius*2+1;i++)
                for(int j=0;j<radius*2+1;j++)
                {
                    if((i-radius)*(i-radius)+(j-radius)*(j-radius) <= radius*radius)
                        redmap[i,j]=greenmap[i,j]=bluemap[i,j]=1;
                    else redmap[i,j]=greenmap[i,j]=bluemap[i,j]=0;
                }

            double red_d, green_d, blue_d;
            int size;
            // Each value v is averaged as times^v, with times between 1.01 and 1.03, and the mean
            // is turned back with a logarithm to that base. Bright values weigh more: at 1.01, the
            // values 0 and 255 map to 1 and about 12.6, whose mean 6.8 comes back as about 193
            // rather than the linear 127.
            double times= 1.01 + base_pixel/1000.0;

            // Powers for all 256 values are computed once, so the inner loop only adds table
            // entries.
            double[] dd = new double[256];
            for (int i = 0; i < 256; i++)
                dd[i] = Math.Pow(times,i);
            RgbBitmapBuffer c1=new RgbBitmapBuffer(b1);
            RgbBitmapBuffer c=new RgbBitmapBuffer(b);

            for(int y=0;y<hi;y++)
                for (int x = 0; x < wi; x++)
                {
                    size = 0;
                    red_d = green_d = blue_d = 0;
                    for (int i = y - radius; i < y + radius + 1; i++)
                        for (int j = x - radius; j < x + radius + 1; j++)
                        {
                            if((i<0|i>hi-1)||(j<0|j>wi-1)) continue;
                            c1.SetPixelOffsets(j,i);
                            red_d += dd[c1.Red] * redmap[j-x+radius,i-y+radius];
                            green_d += dd[c1.Green] * greenmap[j-x+radius,i-y+radius];
                            blue_d += dd[c1.Blue] * bluemap[j-x+radius,i-y+radius];
                            // size counts only masked pixels inside the bitmap; the centre is
                            // always among them, so the division below never divides by 0. The
                            // mask is indexed [x offset, y offset], which does not matter for a
                            // disc.
                            size += redmap[j-x+radius,i-y+radius];
                        }
                    c.SetPixelOffsets(x,y);
                    c.Red = ToByte(Math.Log(red_d / size, times));
                    c.Green = ToByte(Math.Log(green_d / size, times));
                    c.Blue = ToByte(Math.Log(blue_d / size, times));
                }
            DisposeAll(c,c1,b1);
            return true;
        }

        /// <summary>
        /// usage of pixel is 4 bytes;
        /// box blur weighted by the alpha of each pixel
        /// </summary>
        public static bool BoxBlurArgb(ref Bitmap b, int radius)
        {
            // Only 32-bit ARGB and radius 1..10. Colours are averaged weighted by alpha, so fully
            // transparent pixels do not pull colour into their neighbours, while alpha itself is a
            // plain average.
            if (b.PixelFormat != PixelFormat.Format32bppArgb) return false;
            if (radius < 1 | radius > 10) return false;
            int width = b.Width;
            int height = b.Height;
            int alpha, red, green, blue, count;

            Bitmap b0=(Bitmap)b.Clone();
            Argb32BitmapBuffer p1=new Argb32BitmapBuffer(b0);
            Argb32BitmapBuffer p2=new Argb32BitmapBuffer(b);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    alpha = red = green = blue = count = 0;
                    // The largest window, 21×21 = 441 pixels, gives weighted sums up to
                    // 441·255·255 ≈ 28.7 million, well within int.
                    for (int i = y - radius; i <= y + radius; i++)
                    {
                        for (int j = x - radius; j <= x + radius; j++)
                        {
                            if(j<0 | j > width-1 | i<0 | i > height-1)
                                continue;
                            p1.SetPixelOffsets(j,i);
                            alpha += p1.Alpha;
                            red += p1.Red * p1.Alpha;
                            green += p1.Green * p1.Alpha;
                            blue += p1.Blue * p1.Alpha;
                            count++;
                        }
                    }
                    p2.SetPixelOffsets(x,y);
                    // Example: an opaque pixel with red 200 next to a transparent one with red 0
                    // gives alpha 127 and red 200·255/255 = 200, not the 100 of a plain average.
                    p2.Alpha=(byte)(alpha / count);
                    p2.Red=ToByte((double)red / alpha);
                    p2.Green=ToByte((double)green / alpha);
                    p2.Blue=ToByte((double)blue / alpha);
                }
            }
            DisposeAll(p2,p1,b0);
            return true;
        }

        /// <summary>
        /// motion blur in the direction 'angle' (degrees), weighted by alpha
        /// </summary>
        public static bool GhostArgb(ref Bitmap b, int length, double angle)
        {
            // Only 32-bit ARGB and length of at least 2. Adding 180 degrees makes the offsets
            // point away from 'angle'; they are rounded to whole pixels, so for angle 0 and length
            // 3 they are (-1,0), (-2,0) and (-3,0), and each pixel averages itself with the three
            // pixels to its left.
            if (b.PixelFormat != PixelFormat.Format32bppArgb) return false;
            if (length < 2) return false;
            int wi=b.Width;
            int hi=b.Height;
            angle += 180;
            double sin = Math.Sin(angle*Math.PI/180);
            double cos = Math.Cos(angle*Math.PI/180);
            int[] dx = new int[length];
            int[] dy = new int[length];
            int i;
            for (i = 0; i < length; i++)
            {
                dx[i] = (int)Math.Floor(cos * (i + 1) + 0.5);
                dy[i] = (int)Math.Floor(sin * (i + 1) + 0.5);
            }

            int x2, y2, count, alpha, red, green, blue;
            Bitmap b1 = (Bitmap)b.Clone();
            Argb32BitmapBuffer c1 = new Argb32BitmapBuffer(b1);
            Argb32BitmapBuffer c2 = new Argb32BitmapBuffer(b);
            for (int y = 0; y < hi; y++)
            {
                for (int x = 0; x < wi; x++)
                {
                    c1.SetPixelOffsets(x, y);
                    alpha = c1.Alpha;
                    red = c1.Red * c1.Alpha;
                    green = c1.Green * c1.Alpha;
                    blue = c1.Blue * c1.Alpha;
                    // The pixel itself is counted first; offsets that leave the bitmap are
                    // skipped, so counts shrink near the edges.
                    count = 1;
                    for (int j = 1; j <= length; j++)
                    {
                        x2 = x + dx[j - 1];
                        y2 = y + dy[j - 1];
                        if (x2 < 0 | x2 > wi - 1 | y2 < 0 | y2 > hi - 1) continue;
                        c1.SetPixelOffsets(x2, y2);
                        alpha += c1.Alpha;
                        red += c1.Red * c1.Alpha;
                        green += c1.Green * c1.Alpha;
                        blue += c1.Blue * c1.Alpha;
                        count++;
                    }
                    c2.SetPixelOffsets(x, y);
                    // Alpha is the plain mean of the samples and colour the alpha-weighted mean,
                    // as in BoxBlurArgb.
                    c2.Alpha = (byte)(alpha / count);
                    c2.Red = ToByte((double)red / alpha);
                    c2.Green = ToByte((double)green / alpha);
                    c2.Blue = ToByte((double)blue / alpha);
                }
            }
            DisposeAll(c2, c1, b1);
            return true;
        }

        /// <summary>
        /// blinds effect: the columns are drawn as blocks of wave lines
        /// </summary>
        public static bool Blinds(ref Bitmap b,State mode, int width, int period)
        {
            // Same limits as DrawWaves, and the speed table below follows the same four profiles.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (width < 5 | width > 20) return false;
            if (period < 5 | period > 60) return false;
            int wi=b.Width;
            int hi=b.Height;

            double W=width;
            double T=period;
            double[] speed=new double[period];
            int[] speed2=new int[period];

            for(int i=0;i<period;i++)
            {
                switch(mode)
                {
                    case State.Level:
                        if(i<T/2)
                            speed[i]=W;
                        else 
                            speed[i]=0;
                        break;
                    case State.Level_2:
                        if(i<T/2)
                            speed[i]=W*i*2/T;
                        else
                            speed[i]=W*2-W*i*2/T;
                        break;
                    case State.Sin_1:
                        if(i<T/6)
                            speed[i]=W*i*6/T;
                        else if(i<T/2)
                            speed[i]=W;
                        else if(i<T*2/3)
                            speed[i]=W*4-W*i*6/T;
                        else 
                            speed[i]=0;
                        break;
                    case State.Sin_2:
                        if(i<T/2)
                            speed[i]=W*i*2/T-(W/8)*Math.Sin(i*4/T*Math.PI);
                        else 
                            speed[i]=W*2-W*i*2/T+(W/8)*Math.Sin((i-T/2)*4/T*Math.PI);
                        break;

                }
                speed2[i]=(int)(speed[i]+0.5);
            }
            Boolean reverse=false;
            Bitmap b2=(Bitmap)b.Clone();
            Graphics graph = Graphics.FromImage(b);
            graph.SmoothingMode = SmoothingMode.AntiAlias;
            Pen pen=new Pen(Color.Black,1);
            RgbBitmapBuffer c1=new RgbBitmapBuffer(b2);
            // Columns every width pixels with alternating reverse; each column is cut into blocks
            // of one period, starting at 0 in reverse columns and at -period/2 in the others, so
            // neighbouring blocks are staggered. Example period 20: blocks start at 0, 20, 40 in
            // one column and at -10, 10, 30 in the next.
            for (int x = 0; x < wi - 1 + width; x += width)
            {
                reverse = !reverse;
                int start = reverse ? 0 : -period / 2;
                for (int y = start; y < hi - 1; y += period)
                {
                    int total = 0;
                    int red = 0, green = 0, blue = 0;
                    int half;
                    // Averages every clone pixel inside the block's shape, using the rounded
                    // half-widths, into one colour.
                    for (int j = y; j < y + period; j++)
                    {
                        if(j > hi-1 | j<0) continue;
                        int a = j % period;
                        if(reverse)
                            half = speed2[a];
                        else
                            half = width - speed2[a];
                        for (int i = x - half; i <= x + half; i++)
                        {
                            if (i < 0 | i > wi - 1) continue;
                            c1.SetPixelOffsets(i, j);
                            red += c1.Red;
                            green += c1.Green;
                            blue += c1.Blue;
                            total++;
                        }
                    }
                    // The whole block is then painted in that one colour, row by row with the
                    // unrounded half-widths, so each block becomes a flat patch shaped like the
                    // profile.
                    if (total != 0)
                    {
                        red /= total;
                        green /= total;
                        blue /= total;
                        pen.Color=Color.FromArgb(red,green,blue);
                        for(int j=y;j<y+period;j++)
                        {
                            if(j>hi-1|j<0)continue;
                            int a=j%period;
                            double cx;
                            if(reverse)
                                cx=speed[a];
                            else
                                cx=width-speed[a];
                            graph.DrawLine(pen, (float)(x-cx), j, (float)(x+cx), j);
                        }
                    }
                }
            }//for i
            pen.Dispose();
            // graph is released together with the buffer and the clone.
            DisposeAll(c1, graph, b2);
            return true;
        }

        /// <summary>
        /// tile the picture 2x2 with mirrored copies; the mode tells where the original goes
        /// </summary>
        public static bool MirrorTile(ref Bitmap b, Orientation mode)
        {
            // Only 24-bit RGB. The canvas is twice as wide and high; b is flipped in place between
            // draws, so each quadrant gets b in the orientation current at that moment.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi=b.Width;
            int hi=b.Height;
            Bitmap b3=new Bitmap(wi*2,hi*2,b.PixelFormat);
            Graphics graph=Graphics.FromImage(b3);
            switch (mode)
            {
                // RotateNoneFlipX mirrors left-right and Rotate180FlipX is a top-bottom mirror.
                // For TopLeft: b at (0,0), its left-right mirror at (wi,0), then a top-bottom flip
                // puts the doubly mirrored copy at (wi,hi), and undoing the left-right flip leaves
                // the top-bottom mirror at (0,hi). The other modes run the same flips from another
                // quadrant.
                case Orientation.TopLeft:
                    graph.DrawImageUnscaled(b, 0, 0);
                    b.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    graph.DrawImageUnscaled(b,wi,0);
                    b.RotateFlip(RotateFlipType.Rotate180FlipX);
                    graph.DrawImageUnscaled(b,wi,hi);
                    b.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    graph.DrawImageUnscaled(b,0,hi);
                    break;
                case Orientation.TopRight:
                    graph.DrawImageUnscaled(b, wi,0);
                    b.RotateFlip(RotateFlipType.Rotate180FlipX);
                    graph.DrawImageUnscaled(b,wi,hi);
                    b.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    graph.DrawImageUnscaled(b,0,hi);
                    b.RotateFlip(RotateFlipType.Rotate180FlipX);
                    graph.DrawImageUnscaled(b,0,0);
                    break;
                case Orientation.BottomLeft:
                    graph.DrawImageUnscaled(b, 0, hi);
                    b.RotateFlip(RotateFlipType.Rotate180FlipX);
                    graph.DrawImageUnscaled(b,0,0);
                    b.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    graph.DrawImageUnscaled(b,wi,0);
                    b.RotateFlip(RotateFlipType.Rotate180FlipX);
                    graph.DrawImageUnscaled(b,wi,hi);
                    break;
                case Orientation.BottomRight:
                    graph.DrawImageUnscaled(b, wi,hi);
                    b.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    graph.DrawImageUnscaled(b,0,hi);
                    b.RotateFlip(RotateFlipType.Rotate180FlipX);
                    graph.DrawImageUnscaled(b,0,0);
                    b.RotateFlip(RotateFlipType.RotateNoneFlipX);
                    graph.DrawImageUnscaled(b, wi, 0);
                    break;
            }
            graph.Dispose();
            // b ends up flipped; it is disposed and the ref takes the tiled canvas.
            b.Dispose();
            b = b3;

            return true;
        }

        /// <summary>
        /// turn the inside of the circle of the given radius around (cx,cy) inside out
        /// </summary>
        public static bool Twirl(ref Bitmap b, double cx, double cy, double radius, Color background)
        {
            // Only 24-bit RGB; (0,0) means the middle. With a Transparent background b is not
            // cleared, so it keeps its pixels wherever no source is copied.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;

            int W = b.Width;
            int H = b.Height;
            int k = 2;
            if (cx == 0 && cy == 0)
            {
                cx = W / 2.0;
                cy = H / 2.0;
            }
            Bitmap b1 = new Bitmap(W + k * 2, H + k * 2, b.PixelFormat);
            Graphics g1 = Graphics.FromImage(b1);
            g1.Clear(background);
            g1.DrawImageUnscaled(b, k, k);
            g1.Dispose();
            g1 = Graphics.FromImage(b);
            if (background != Color.Transparent)
                g1.Clear(background);
            g1.Dispose();
            RectangleF rect = new RectangleF(-1, -1, W+1, H+1);
            double dist, ang, x3, y3;
            RgbBitmapBuffer c0 = new RgbBitmapBuffer(b1);
            RgbBitmapBuffer c1 = new RgbBitmapBuffer(b);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (dist > radius) continue;
                    // Inside the radius the distance is reversed: with radius 50, a pixel 10 from
                    // the centre reads the point 40 away at the same angle, so the centre takes
                    // the circle's edge and the edge the centre. Pixels outside the radius are not
                    // touched.
                    dist = radius - dist;
                    ang = Math.Atan2(y - cy, x - cx);
                    x3 = dist * Math.Cos(ang) + cx;
                    y3 = dist * Math.Sin(ang) + cy;
                    if (rect.Contains((float)x3, (float)y3))
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixel3(c1, c0, x, y, x3, y3);
                    }
                }
            DisposeAll(c1, c0, b1);
            return true;
        }

        /// <summary>
        /// a texture brush of fading bars in the given color; null when size is below 10
        /// </summary>
        public static TextureBrush CreateTiledTexture(int size, Color color)
        {
            // Returns null below size 10; the caller owns the returned brush. edge is 15% of size,
            // rounded: size 20 gives edge 3, edge2 6 and a square tile of 2·20+2·6 = 52 pixels.
            if (size < 10) return null;
            int edge = (int)(size * 0.15 + 0.5);
            int edge2 = edge * 2;
            int full = size * 2 + edge2 * 2;
            // Blend factors give the share of the end colour, Transparent, along the bar: both
            // ends are solid 'color', the bar fades quickly and is fully transparent across its
            // middle fifth, from 0.4 to 0.6.
            float[] factors = { 0f, 0.9f, 1f, 1f, 0.9f, 0f };
            float[] positions = { 0f, 0.17f, 0.4f, 0.6f, 0.83f, 1f };
            Blend blend = new Blend();
            blend.Factors = factors;
            blend.Positions = positions;
            Rectangle rect = new Rectangle(0, 0, size, size + edge2 * 2);
            LinearGradientBrush lgb = new LinearGradientBrush(rect, color, Color.Transparent, LinearGradientMode.Vertical);
            lgb.Blend = blend;
            // The bar is size wide and size+4·edge high, 32 pixels for size 20.
            Bitmap bar = new Bitmap(size, size + edge2 * 2, PixelFormat.Format32bppArgb);
            Graphics graph = Graphics.FromImage(bar);
            graph.FillRectangle(lgb, rect);
            graph.Dispose();
            lgb.Dispose();
            Bitmap tile = new Bitmap(full, full, PixelFormat.Format32bppArgb);
            graph = Graphics.FromImage(tile);
            // Bars crossing the tile edge are drawn twice, once on each side, so the tile repeats
            // without seams: the first bar starts at -edge and its hidden top reappears at
            // full-edge. The second column of bars is shifted by half the tile, 26 pixels for size
            // 20.
            graph.DrawImageUnscaled(bar, edge, -edge);
            graph.DrawImageUnscaled(bar, edge, full - edge);
            graph.DrawImageUnscaled(bar, size + edge2 + edge, -size - edge2 - edge);
            graph.DrawImageUnscaled(bar, size + edge2 + edge, size + edge);
            // Turned 90 degrees, the same bar is drawn four more times as horizontal bars at the
            // mirrored positions.
            bar.RotateFlip(RotateFlipType.Rotate90FlipNone);
            graph.DrawImageUnscaled(bar, -size - edge2 - edge, edge);
            graph.DrawImageUnscaled(bar, size + edge, edge);
            graph.DrawImageUnscaled(bar, -edge, size + edge2 + edge);
            graph.DrawImageUnscaled(bar, full - edge, size + edge2 + edge);
            bar.Dispose();
            Rectangle corner = new Rectangle(-edge, -edge, edge2, edge2);
            SolidBrush sb = new SolidBrush(color);
            // Solid squares of side 2·edge fill the nine places where the gaps between vertical
            // bars meet those between horizontal bars, the ones at -edge wrapping like the bars.
            int[] spots = { -edge, size + edge, full - edge };
            for (int i = 0; i < 3; i++)
            {
                corner.Y = spots[i];
                for (int j = 0; j < 3; j++)
                {
                    corner.X = spots[j];
                    graph.FillRectangle(sb, corner);
                }
            }
            sb.Dispose();
            graph.Dispose();
            TextureBrush brush = new TextureBrush(tile);
            tile.Dispose();
            return brush;
        }

        /// <summary>
        /// fill the bitmap with the rotated texture of CreateTiledTexture
        /// </summary>
        public static bool FillWithTexture(ref Bitmap b, int size, float angle, Color color)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            // Sizes below 10 are rejected here, the only case in which CreateTiledTexture returns
            // null, so brush is never null below.
            if (size < 10) return false;
            int wi = b.Width;
            int hi = b.Height;
            TextureBrush brush = CreateTiledTexture(size, color);
            // The tile pattern is turned by 'angle' degrees before it fills the whole bitmap.
            brush.RotateTransform(angle);
            Graphics graph = Graphics.FromImage(b);
            graph.FillRectangle(brush, new Rectangle(0, 0, wi, hi));
            graph.Dispose();
            brush.Dispose();
            return true;
        }

        /// <summary>
        /// wrap the picture into a ring between the inner and outer radius
        /// </summary>
        public static bool Polar(ref Bitmap b, bool inward, int outer, int inner, Color background)
        {
            // Only 24-bit RGB and a ring at least 30 pixels thick. The output is a square of side
            // 2·outer+2 centred at outer+1; each output pixel reads a source column given by its
            // angle and a source row given by its position across the ring.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (outer - inner < 30) return false;
            int wi = b.Width;
            int hi = b.Height;
            int ring = outer - inner;
            int k = 3;
            Bitmap b2 = new Bitmap(wi + k * 2, hi + k * 2, PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(background);
            graph.DrawImageUnscaled(b, k, k);
            graph.Dispose();
            int size = (ring + inner) * 2 + 2;
            Bitmap b3 = new Bitmap(size, size, PixelFormat.Format24bppRgb);
            double cx = ring + inner + 1;
            double cy = ring + inner + 1;
            graph = Graphics.FromImage(b3);
            graph.Clear(background);
            graph.Dispose();
            RectangleF rect = new RectangleF(-1, -1, wi + 1, hi + 1);
            double dist, ang, x3, y3;
            double twoPi = Math.PI * 2;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b3);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx);
                    dist -= inner;
                    // Angle -π (left of the centre) maps to column 0, 0 (right) to (wi-1)/2, and
                    // angles near π back toward wi-1. Outward puts the inner edge at row 0 and the
                    // outer edge at hi-1; inward reverses it. Example outer 100, inner 40: a pixel
                    // 70 from the centre is 30 into the 60-pixel ring and reads row 0.5·(hi-1).
                    x3 = (ang + Math.PI) / twoPi * (wi - 1);
                    if (inward)
                        y3 = (1 - dist / ring) * (hi - 1);
                    else
                        y3 = dist / ring * (hi - 1);
                    // Pixels inside the inner circle or beyond the outer one give rows outside the
                    // accepted range and stay background.
                    if (rect.Contains((float)x3, (float)y3))
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixel3(d, c, x, y, x3, y3);
                    }
                }
            // The old b is disposed along with the buffers and the padded copy before the ref is
            // replaced.
            DisposeAll(d, c, b2, b);
            b = (Bitmap)b3.Clone();   //libgdiplus aborts when it turns a 24bits bitmap a Graphics has drawn on; a copy turns safely
            b3.Dispose();
            if (inward)
                b.RotateFlip(RotateFlipType.Rotate270FlipNone);
            else
                b.RotateFlip(RotateFlipType.Rotate90FlipX);
            return true;
        }

        /// <summary>
        /// mix each pixel with the average of the quadrant with the smallest color range;
        /// the weight depends on the range of each channel
        /// </summary>
        public static bool Smooth(ref Bitmap b,int m)
        {
            // Quadrant choice as in MinRangeSmooth, with the per-channel spreads kept so each
            // channel is blended with its own weight.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (m < 1 || m > 10) return false;
            int wi = b.Width;
            int hi = b.Height;
            int size=(m+1)*(m+1);
            int[] range=new int[4];
            Point[] pos=new Point[4];
            Rectangle rect=new Rectangle(0,0,wi-1,hi-1);
            int[] x1=new int[4];
            int[] x2=new int[4];
            int[] y1=new int[4];
            int[] y2=new int[4];
            int[] rangeR=new int[4];
            int[] rangeG=new int[4];
            int[] rangeB=new int[4];
            int MaxR,MinR,MaxG,MinG,MaxB,MinB;
            int temp;
            double weight;
            Bitmap b0=(Bitmap)b.Clone();
            RgbBitmapBuffer c1=new RgbBitmapBuffer(b0);
            RgbBitmapBuffer c2=new RgbBitmapBuffer(b);
            for(int y=0;y<hi;y++)
            {
                for(int x=0;x<wi;x++)
                {
                    pos[0].X=x-m;
                    pos[0].Y=y-m;
                    x1[0]=x-m; x2[0]=x;
                    y1[0]=y-m; y2[0]=y;

                    pos[1].X=x+m;
                    pos[1].Y=y-m;
                    x1[1]=x; x2[1]=x+m;
                    y1[1]=y-m; y2[1]=y;

                    pos[2].X=x+m;
                    pos[2].Y=y+m;
                    x1[2]=x; x2[2]=x+m;
                    y1[2]=y; y2[2]=y+m;

                    pos[3].X=x-m;
                    pos[3].Y=y+m;
                    x1[3]=x-m; x2[3]=x;
                    y1[3]=y; y2[3]=y+m;

                    for(int k=0;k<=3;k++)
                    {
                        range[k]=1000;
                        if(rect.Contains(pos[k]))
                        {
                            MaxG=MaxR=MaxB=0;
                            MinG=MinR=MinB=255;
                            for(int x3=x1[k];x3<=x2[k];x3++)
                                for(int y3=y1[k];y3<=y2[k];y3++)
                                {
                                    c1.SetPixelOffsets(x3,y3);
                                    if(c1.Red>MaxR) MaxR=c1.Red;
                                    if(c1.Red<MinR) MinR=c1.Red;
                                    if(c1.Green>MaxG) MaxG=c1.Green;
                                    if(c1.Green<MinG) MinG=c1.Green;
                                    if(c1.Blue>MaxB) MaxB=c1.Blue;
                                    if(c1.Blue<MinB) MinB=c1.Blue;
                                }
                            rangeR[k]=MaxR-MinR;
                            rangeG[k]=MaxG-MinG;
                            rangeB[k]=MaxB-MinB;
                            range[k]=rangeR[k]+rangeG[k]+rangeB[k];
                        }
                    }
                    temp=1000;
                    int a=0;
                    for(int i=0;i<=3;i++)
                    {
                        if(range[i]<temp)
                        {
                            temp=range[i];
                            a=i;
                        }
                    }
                    if(temp==1000) continue;   //no whole quadrant inside: keep the pixel
                    int sumR=0;
                    int sumG=0;
                    int sumB=0;
                    for(int x3=x1[a];x3<=x2[a];x3++)
                        for(int y3=y1[a];y3<=y2[a];y3++)
                        {
                            c1.SetPixelOffsets(x3,y3);
                            sumR+=c1.Red;
                            sumG+=c1.Green;
                            sumB+=c1.Blue;
                        }
                    c2.SetPixelOffsets(x,y);
                    // The weight of the quadrant mean is max(0.6, (255-spread)/255): a spread of 0
                    // gives 1, 51 gives 0.8 and anything from 102 up gives 0.6, so the pixel's own
                    // value counts for nothing in a flat quadrant and for at most 40% in a busy
                    // one. The mean is an integer division before weighting, and c2 still holds
                    // this pixel's unfiltered value because each pixel of b is written only on its
                    // own visit.
                    weight=Math.Max(0.6,(255.0-rangeR[a])/255);
                    c2.Red=ToByte(weight*(sumR/size)+(1-weight)*c2.Red);
                    weight=Math.Max(0.6,(255.0-rangeG[a])/255);
                    c2.Green=ToByte(weight*(sumG/size)+(1-weight)*c2.Green);
                    weight=Math.Max(0.6,(255.0-rangeB[a])/255);
                    c2.Blue=ToByte(weight*(sumB/size)+(1-weight)*c2.Blue);
                }
            }
            DisposeAll(c2,c1,b0);
            return true;
        }

        /// <summary>
        /// smooth, then draw the result with the given opacity over the background color
        /// </summary>
        public static bool SoftenWithOutline(ref Bitmap b, int radius, float strength, Color background)
        {
            // Smooth supplies both the format check and the 1..10 radius check.
            if (!Smooth(ref b, radius))
                return false;
            Bitmap b2 = b.Clone() as Bitmap;
            Graphics graph = Graphics.FromImage(b);
            // b is cleared to the background and the smoothed copy drawn back with alpha scaled by
            // strength, giving strength·smoothed + (1-strength)·background; 0.7 keeps 70% of the
            // picture.
            graph.Clear(background);
            DrawWithColorMatrix(graph, b2, strength, 0, 0);
            graph.Dispose();
            b2.Dispose();
            return true;
        }

        /// <summary>
        /// pixelate in rings of 'ringSize' pixels and sectors of 'sector' degrees around (cx,cy)
        /// </summary>
        public static bool PolarPixelate(ref Bitmap b, int ringSize, int sector, int cx, int cy)
        {
            // Only 24-bit RGB; (0,0) means the middle. Each pixel gets a representative point: its
            // distance and angle in degrees are rounded, then cut down to multiples of ringSize
            // and sector. Example ringSize 10, sector 30: distance 27 and angle 47 become 20 and
            // 30 degrees.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            // One accumulator per pixel position: X, Y and Width collect the red, green and blue
            // sums and Height the number of pixels sent to that point.
            PixelRegion[,] sums = new PixelRegion[wi, hi];
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            double degree = 180 / Math.PI;
            double dist, ang;
            int x3, y3;
            Rectangle rect = new Rectangle(0, 0, wi - 1, hi - 1);
            Bitmap b0 = b.Clone() as Bitmap;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx) * degree;
                    // The cast and integer divisions truncate toward zero, so negative angles are
                    // cut toward 0 as well: -47 degrees becomes -30 for sector 30.
                    dist = (int)(dist + 0.5) / ringSize * ringSize;
                    ang = (int)(ang + 0.5) / sector * sector / degree;
                    x3 = (int)(dist * Math.Cos(ang) + cx);
                    y3 = (int)(dist * Math.Sin(ang) + cy);
                    // rect excludes its right and bottom edges, so points on the last column or
                    // row collect nothing and the pixels mapped there are left unchanged.
                    if (rect.Contains(x3, y3))
                    {
                        c.SetPixelOffsets(x, y);
                        sums[x3, y3].X += c.Red;
                        sums[x3, y3].Y += c.Green;
                        sums[x3, y3].Width += c.Blue;
                        sums[x3, y3].Height += 1;
                    }
                }
            // All sums are gathered in the first pass before this pass overwrites the
            // representative pixels in the clone with their averages; doing both in one pass would
            // mix averaged colours into later sums.
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    if (sums[x, y].Height != 0)
                    {
                        c.SetPixelOffsets(x, y);
                        c.Red = (byte)(sums[x, y].X / sums[x, y].Height);
                        c.Green = (byte)(sums[x, y].Y / sums[x, y].Height);
                        c.Blue = (byte)(sums[x, y].Width / sums[x, y].Height);
                    }
                }
            // Final pass: every pixel whose representative point is inside takes the averaged
            // colour stored there.
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx) * degree;
                    dist = (int)(dist + 0.5) / ringSize * ringSize;
                    ang = (int)(ang + 0.5) / sector * sector / degree;
                    x3 = (int)(dist * Math.Cos(ang) + cx);
                    y3 = (int)(dist * Math.Sin(ang) + cy);
                    if (rect.Contains(x3, y3))
                    {
                        d.SetPixelOffsets(x, y);
                        c.SetPixelOffsets(x3, y3);
                        d.Red = c.Red;
                        d.Green = c.Green;
                        d.Blue = c.Blue;
                    }
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// draw ever smaller copies of the picture towards (cx,cy)
        /// </summary>
        public static bool Trail(ref Bitmap b, float ratio, float cx, float cy)
        {
            // Only 24-bit RGB, a centre inside the picture and a ratio in [0,1). Copies scaled by
            // ratio, ratio², and so on are drawn onto b, each placed so the point (cx,cy) stays
            // where it is.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            float wi = b.Width;
            float hi = b.Height;
            float min = Math.Min(wi, hi);
            if (cx < 0 | cx > wi | cy < 0 | cy > hi) return false;
            if (ratio >= 1 | ratio < 0) return false;
            Bitmap b0 = b.Clone() as Bitmap;
            Graphics graph = Graphics.FromImage(b);
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int n = 0;
            float scale, size;
            RectangleF rect = new RectangleF(0, 0, wi, hi);
            do
            {
                n++;
                scale = (float)Math.Pow(ratio, n);
                rect.Width = wi * scale;
                rect.Height = hi * scale;
                // A copy scaled by s starting at cx·(1-s) puts the scaled image of cx at
                // cx·(1-s)+cx·s = cx.
                rect.X = cx * (1 - scale);
                rect.Y = cy * (1 - scale);
                graph.DrawImage(b0, rect);
                // The loop stops after drawing the first copy whose shorter side is 5 pixels or
                // less: ratio 0.5 on 100×80 draws copies with shorter sides 40, 20, 10 and 5, four
                // in all.
                size = min * scale;
            } while (size > 5);
            graph.Dispose();
            b0.Dispose();
            return true;
        }

        /// <summary>
        /// like Trail, but every copy is also turned by 'angle' more
        /// </summary>
        public static bool Echo(ref Bitmap b, float ratio, float angle, float cx, float cy)
        {
            // Same checks and placement as Trail; each copy is also turned by angle·n degrees onto
            // a transparent background.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            float wi = b.Width;
            float hi = b.Height;
            float min = Math.Min(wi, hi);
            if (cx < 0 | cx > wi | cy < 0 | cy > hi) return false;
            if (ratio >= 1 | ratio < 0) return false;
            Bitmap b0 = b.Clone() as Bitmap;
            Graphics graph = Graphics.FromImage(b);
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int n = 0;
            float scale, size;
            Bitmap small, turned;
            RectangleF rect = new RectangleF(0, 0, wi, hi);
            do
            {
                n++;
                scale = (float)Math.Pow(ratio, n);
                small = Resize(b0, scale, InterpolationMode.HighQualityBicubic);
                turned = Rotate(small, angle * n, Color.Transparent);
                rect.Width = turned.Width;
                rect.Height = turned.Height;
                // Rotate returns a bitmap larger than its input, so shifting by half the size
                // difference centres the turned copy over where the unturned one would sit.
                rect.X = cx * (1 - scale) + (small.Width - turned.Width) / 2f;
                rect.Y = cy * (1 - scale) + (small.Height - turned.Height) / 2f;
                graph.DrawImage(turned, rect);
                // Both intermediates of each step are released before the next.
                DisposeAll(small, turned);
                size = min * scale;
            } while (size > 5);
            graph.Dispose();
            b0.Dispose();
            return true;
        }

        /// <summary>
        /// skew the picture horizontally or vertically by 'offset' pixels
        /// </summary>
        public static bool Skew(ref Bitmap b, float offset, Polarity direction, Color background)
        {
            // An offset of 0 returns false and leaves b. The three points are the destinations of
            // the upper-left, upper-right and lower-left corners, and DrawImage maps the picture
            // onto the parallelogram they span.
            if (offset == 0) return false;
            int wi = b.Width;
            int hi = b.Height;
            PointF p1 = new PointF(0, 0);
            PointF p2 = new PointF(wi, 0);
            PointF p3 = new PointF(0, hi);
            Bitmap b2 = null;
            PixelFormat format;
            // A Transparent background selects 32-bit ARGB and skips the clear; any other
            // background gives a 24-bit RGB result.
            if (background == Color.Transparent)
                format = PixelFormat.Format32bppArgb;
            else
                format = PixelFormat.Format24bppRgb;
            switch (direction)
            {
                case Polarity.Horizontal:
                    // Horizontal: the width grows by |offset|, rounded. A positive offset moves
                    // the top edge right; a negative one moves the lower-left corner right by
                    // -offset. Example offset 20 on 100×50: the result is 120×50 with the top edge
                    // running from 20 to 120.
                    b2 = new Bitmap((int)(wi + Math.Abs(offset) + 0.5), hi, format);
                    if (offset > 0)
                    {
                        p1.X += offset;
                        p2.X += offset;
                    }
                    else
                        p3.X -= offset;
                    break;
                case Polarity.Vertical:
                    // Vertical: the height grows by |offset|; positive moves the upper-right
                    // corner down, negative moves the whole left edge down.
                    b2 = new Bitmap(wi, (int)(hi + Math.Abs(offset) + 0.5), format);
                    if (offset > 0)
                        p2.Y += offset;
                    else
                    {
                        p1.Y -= offset;
                        p3.Y -= offset;
                    }
                    break;
            }
            PointF[] points = { p1, p2, p3 };
            Graphics graph = Graphics.FromImage(b2);
            if (background != Color.Transparent)
                graph.Clear(background);
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graph.DrawImage(b, points);
            graph.Dispose();
            // The old bitmap is disposed and replaced by the skewed one.
            b.Dispose();
            b = b2;
            return true;
        }

        /// <summary>
        /// unsharp mask: push each pixel away from its blurred value by 'percent'
        /// </summary>
        public static bool Smudge(ref Bitmap b, int radius, int percent)
        {
            // Only 24-bit RGB, radius 0..15 and non-negative percent. Each channel moves away from
            // the blurred copy by percent of the difference: at 50%, 150 next to a blurred 120
            // becomes 150+0.5·30 = 165, clamped by ToByte.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (radius < 0 | radius > 15) return false;
            if (percent < 0) return false;
            int wi = b.Width;
            int hi = b.Height;
            double amount = percent / 100.0;
            Bitmap b0 = b.Clone() as Bitmap;
            // Blur works on the clone; its result is not checked.
            Blur(ref b0, radius);
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    c.SetPixelOffsets(x, y);
                    d.SetPixelOffsets(x, y);
                    d.Red = ToByte(d.Red + amount * (d.Red - c.Red));
                    d.Green = ToByte(d.Green + amount * (d.Green - c.Green));
                    d.Blue = ToByte(d.Blue + amount * (d.Blue - c.Blue));
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// a texture brush of the bitmap turned by 'angle'
        /// </summary>
        public static TextureBrush CreateRotatedTexture(Bitmap b, float angle)
        {
            // The caller owns the brush; the bitmap becomes its texture, turned by angle degrees.
            TextureBrush brush = new TextureBrush(b);
            brush.RotateTransform(angle);
            return brush;
        }

        /// <summary>
        /// sine wave distortion; frequency in degrees per pixel
        /// </summary>
        public static bool Wave(ref Bitmap b, Alignment direction, double amplitude, double frequency)
        {
            // Only 24-bit RGB. frequency is in degrees per pixel, converted with rad, and
            // amplitude in pixels. Positions off the picture are clamped to the nearest edge pixel
            // instead of being skipped, so every pixel is written from the gray-margined copy.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 1;
            double rad = Math.PI / 180;
            RectangleF rect = new RectangleF(0, 0, wi - 1, hi - 1);
            Bitmap b2 = new Bitmap(wi + k * 2, hi + k * 2, b.PixelFormat);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(Color.Gray);
            graph.DrawImageUnscaled(b, k, k);
            graph.Dispose();
            double x3, y3;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    x3 = x;
                    y3 = y;
                    switch (direction)
                    {
                        // Horizontal moves rows up and down with the column: with amplitude 5 and
                        // frequency 10, column 9 gives sin(90°) = 1, so its pixels read 5 rows
                        // lower. Vertical does the same sideways and Both combines them; any other
                        // value leaves the position as it is.
                        case Alignment.Horizontal:
                            y3 = y + amplitude * Math.Sin(frequency * rad * x);
                            break;
                        case Alignment.Vertical:
                            x3 = x + amplitude * Math.Sin(frequency * rad * y);
                            break;
                        case Alignment.Both:
                            x3 = x + amplitude * Math.Sin(frequency * rad * y);
                            y3 = y + amplitude * Math.Sin(frequency * rad * x);
                            break;
                    }
                    if (!rect.Contains((float)x3, (float)y3))
                    {
                        if (x3 < 0) x3 = 0;
                        if (x3 > wi - 1) x3 = wi - 1;
                        if (y3 < 0) y3 = 0;
                        if (y3 > hi - 1) y3 = hi - 1;
                    }
                    x3 += k;
                    y3 += k;
                    CopyPixel2(d, c, x, y, x3, y3);
                }
            DisposeAll(d, c, b2);
            return true;
        }

        /// <summary>
        /// move each pixel by a random amount up to 'amount'
        /// </summary>
        public static bool Jitter(ref Bitmap b, double amount)
        {
            // Only 24-bit RGB. Each pixel reads a position moved by a random amount between
            // -amount and +amount on each axis, in steps of amount/100 (201 values); positions off
            // the picture are skipped, leaving that pixel as it was. Reading the padded copy keeps
            // moved pixels from being moved again.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 2;
            Bitmap b2 = new Bitmap(wi + k * 2, hi + k * 2, b.PixelFormat);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(Color.Gray);
            graph.DrawImageUnscaled(b, k, k);
            graph.Dispose();
            RectangleF rect = new RectangleF(0, 0, wi - 1, hi - 1);
            double x3, y3;
            Random rand = new Random();
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    x3 = x + amount * ((rand.Next(201) - 100) * 0.01);
                    y3 = y + amount * ((rand.Next(201) - 100) * 0.01);
                    if (rect.Contains((float)x3, (float)y3))
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixel2(d, c, x, y, x3, y3);
                    }
                }
            DisposeAll(d, c, b2);
            return true;
        }

        /// <summary>
        /// repaint the picture with 'count' randomly placed and turned strokes
        /// </summary>
        public static bool PaintStrokes(ref Bitmap b, int strokeWidth, int strokeHeight, int count)
        {
            // Only 24-bit RGB. A Sepia(40) copy becomes a texture brush anchored at the origin, so
            // each stroke shows the copy's pixels at its own place. b is cleared to light gray and
            // count rectangles of strokeWidth×strokeHeight are filled at random centres, each
            // turned about its centre by a multiple of 18 degrees from 0 to 162.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            // Centres keep at least half the smaller stroke side from the edges: strokes 20×10
            // give a margin of 5.
            int margin = (int)Math.Min(strokeWidth * 0.5f, strokeHeight * 0.5f);
            Bitmap b0 = b.Clone() as Bitmap;
            Sepia(ref b0, 40);
            float x, y, angle;
            RectangleF rect = new RectangleF(0, 0, strokeWidth, strokeHeight);
            GraphicsPath path;
            Matrix m;
            TextureBrush brush = new TextureBrush(b0);
            Random rand = new Random();
            Graphics graph = Graphics.FromImage(b);
            graph.SmoothingMode = SmoothingMode.AntiAlias;
            graph.Clear(Color.FromArgb(244, 244, 244));
            for (int i = 0; i < count; i++)
            {
                x = rand.Next(margin, wi - margin);
                y = rand.Next(margin, hi - margin);
                angle = rand.Next(10) * 18f;
                // strokeWidth/2 is integer division, so an odd width puts the stroke half a pixel
                // off its centre.
                rect.X = x - strokeWidth / 2;
                rect.Y = y - strokeHeight / 2;
                path = new GraphicsPath();
                path.AddRectangle(rect);
                m = new Matrix();
                m.RotateAt(angle, new PointF(x, y));
                path.Transform(m);
                graph.FillPath(brush, path);
                DisposeAll(m, path);
            }
            DisposeAll(graph, brush, b0);
            return true;
        }

        /// <summary>
        /// motion blur in the direction 'angle' (degrees)
        /// </summary>
        public static bool Ghost(ref Bitmap b, int length, double angle)
        {
            // Same offsets as GhostArgb without alpha: for angle 90 and length 2, angle 270 gives
            // offsets (0,-1) and (0,-2), so each pixel averages itself with the two above it.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (length < 2) return false;
            int wi = b.Width;
            int hi = b.Height;
            angle += 180;
            double sin = Math.Sin(angle * Math.PI / 180);
            double cos = Math.Cos(angle * Math.PI / 180);
            int[] dx = new int[length];
            int[] dy = new int[length];
            for (int i = 0; i < length; i++)
            {
                dx[i] = (int)Math.Floor(cos * (i + 1) + 0.5);
                dy[i] = (int)Math.Floor(sin * (i + 1) + 0.5);
            }
            int x2, y2, red, green, blue, count;
            Bitmap b1 = b.Clone() as Bitmap;
            RgbBitmapBuffer c1 = new RgbBitmapBuffer(b1);
            RgbBitmapBuffer c2 = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
            {
                for (int x = 0; x < wi; x++)
                {
                    c1.SetPixelOffsets(x, y);
                    red = c1.Red;
                    green = c1.Green;
                    blue = c1.Blue;
                    count = 1;
                    for (int j = 1; j <= length; j++)
                    {
                        x2 = x + dx[j - 1];
                        y2 = y + dy[j - 1];
                        if (x2 < 0 | x2 > wi - 1 | y2 < 0 | y2 > hi - 1) continue;
                        c1.SetPixelOffsets(x2, y2);
                        red += c1.Red;
                        green += c1.Green;
                        blue += c1.Blue;
                        count++;
                    }
                    c2.SetPixelOffsets(x, y);
                    c2.Red = (byte)(red / count);
                    c2.Green = (byte)(green / count);
                    c2.Blue = (byte)(blue / count);
                }
            }
            DisposeAll(c2, c1, b1);
            return true;
        }

        /// <summary>
        /// black-white-black stripes with a bell-shaped gradient, turned by 'angle'
        /// </summary>
        public static Bitmap CreateGradientBitmap(int width, int height, int period, float angle)
        {
            Bitmap b = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            // The gradient runs from (0,0) to (0,period). SetSigmaBellShape(0.5f) puts white in
            // the middle of each period and black at both ends, and the brush repeats beyond its
            // rectangle, so the fill shows stripes period pixels apart; RotateTransform turns them
            // by angle degrees.
            LinearGradientBrush lgb = new LinearGradientBrush(new Point(0, 0), new Point(0, period), Color.Black, Color.White);
            lgb.SetSigmaBellShape(0.5f);
            lgb.RotateTransform(angle);
            Graphics graph = Graphics.FromImage(b);
            graph.FillRectangle(lgb, new Rectangle(0, 0, width, height));
            graph.Dispose();
            lgb.Dispose();
            return b;
        }

        /// <summary>
        /// shuffle the pixels inside each size*size tile
        /// </summary>
        public static bool TileShuffle(ref Bitmap b, int size)
        {
            // Only 24-bit RGB and tile side 2..30. Works in place: each tile's pixels are copied
            // into the arrays before any of them is written back, so no second bitmap is needed.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (size < 2 | size > 30) return false;
            int wi = b.Width;
            int hi = b.Height;
            int n = size * size;
            byte[] red = new byte[n];
            byte[] green = new byte[n];
            byte[] blue = new byte[n];
            int[] order = new int[n];
            int count;
            Random rand = new Random();
            int pick, temp;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b);
            // Tiles start at multiples of size while the start is below the last row or column, so
            // a tile starting exactly there is not visited; tiles at the right and bottom edges
            // are clipped and hold fewer pixels.
            for (int y = 0; y < hi - 1; y += size)
            {
                for (int x = 0; x < wi - 1; x += size)
                {
                    count = 0;
                    for (int y2 = y; y2 < y + size; y2++)
                        for (int x2 = x; x2 < x + size; x2++)
                        {
                            if (x2 > wi - 1 | y2 > hi - 1) continue;
                            c.SetPixelOffsets(x2, y2);
                            red[count] = c.Red;
                            green[count] = c.Green;
                            blue[count] = c.Blue;
                            count++;
                        }
                    for (int i = 0; i < count; i++)
                        order[i] = i;
                    // Fisher–Yates shuffle of the index order: rand.Next(i,count) draws from i to
                    // count-1, so each ordering is equally likely, and the three channels share
                    // the order, so whole pixels move together.
                    for (int i = 0; i < count - 1; i++)
                    {
                        pick = rand.Next(i, count);
                        temp = order[i];
                        order[i] = order[pick];
                        order[pick] = temp;
                    }
                    count = 0;
                    for (int y2 = y; y2 < y + size; y2++)
                        for (int x2 = x; x2 < x + size; x2++)
                        {
                            if (x2 > wi - 1 | y2 > hi - 1) continue;
                            c.SetPixelOffsets(x2, y2);
                            c.Red = red[order[count]];
                            c.Green = green[order[count]];
                            c.Blue = blue[order[count]];
                            count++;
                        }
                }
            }
            c.Dispose();
            return true;
        }

        /// <summary>
        /// edge enhancement
        /// </summary>
        public static Boolean EdgeEnhance(ref Bitmap b, Boolean invert)
        {
            // Same kernel as OutlineDetect, passing 255 instead of 127 as the last argument to
            // ProcessWithMatrix.
            int[,] w={{-1,-1,-1},{-1,8,-1},{-1,-1,-1}};
            if(invert)
                return ProcessWithMatrix(ref b,w,1,255) && Invert(ref b);
            else
                return ProcessWithMatrix(ref b,w,1,255);
        }

        /// <summary>
        /// 5x5 laplacian of gaussian
        /// </summary>
        public static Boolean LaplacianOfGaussian(ref Bitmap b, Boolean invert)
        {
            // 5×5 kernel with centre 60 and negative weights falling off with distance; its rows
            // sum to -9, -14, 46, -14 and -9, zero in total, so flat areas give 0.
            int[,] w={{-1,-2,-3,-2,-1},{-2,-3,-4,-3,-2},{-3,-4,60,-4,-3},{-2,-3,-4,-3,-2},{-1,-2,-3,-2,-1}};
            if(invert)
                return ProcessWithMatrix(ref b,w,1,255) && Invert(ref b);
            else
                return ProcessWithMatrix(ref b,w,1,255);
        }

        /// <summary>
        /// maximum, minimum or their middle in the neighbourhood
        /// </summary>
        public static bool RankFilter(ref Bitmap b, int radius, Severity mode)
        {
            // Only 24-bit RGB and radius 1..10; windows are clipped at the borders and read from a
            // clone. Maximum takes the largest value per channel, Minimum the smallest and Middle
            // their midpoint: red values 10, 40 and 90 give 50.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (radius < 1 | radius > 10) return false;
            int wi = b.Width;
            int hi = b.Height;
            byte maxR, maxG, maxB, minR, minG, minB;
            Bitmap b0 = (Bitmap)b.Clone();
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
            {
                for (int x = 0; x < wi; x++)
                {
                    maxR = maxG = maxB = 0;
                    minR = minG = minB = 255;
                    for (int y2 = y - radius; y2 <= y + radius; y2++)
                        for (int x2 = x - radius; x2 <= x + radius; x2++)
                        {
                            if (x2 < 0 | x2 > wi - 1 | y2 < 0 | y2 > hi - 1) continue;
                            c.SetPixelOffsets(x2, y2);
                            // Only the extremes a mode needs are tracked; a mode not listed tracks
                            // nothing and writes nothing, leaving the pixel.
                            switch (mode)
                            {
                                case Severity.Maximum:
                                    maxR = Math.Max(maxR, c.Red);
                                    maxG = Math.Max(maxG, c.Green);
                                    maxB = Math.Max(maxB, c.Blue);
                                    break;
                                case Severity.Middle:
                                    maxR = Math.Max(maxR, c.Red);
                                    maxG = Math.Max(maxG, c.Green);
                                    maxB = Math.Max(maxB, c.Blue);
                                    minR = Math.Min(minR, c.Red);
                                    minG = Math.Min(minG, c.Green);
                                    minB = Math.Min(minB, c.Blue);
                                    break;
                                case Severity.Minimum:
                                    minR = Math.Min(minR, c.Red);
                                    minG = Math.Min(minG, c.Green);
                                    minB = Math.Min(minB, c.Blue);
                                    break;
                            }
                        }
                    d.SetPixelOffsets(x, y);
                    switch (mode)
                    {
                        case Severity.Maximum:
                            d.Red = maxR;
                            d.Green = maxG;
                            d.Blue = maxB;
                            break;
                        case Severity.Middle:
                            // The two bytes are added as int, so (250+240)/2 = 245 without
                            // wrapping.
                            d.Red = ToByte((maxR + minR) / 2);
                            d.Green = ToByte((maxG + minG) / 2);
                            d.Blue = ToByte((maxB + minB) / 2);
                            break;
                        case Severity.Minimum:
                            d.Red = minR;
                            d.Green = minG;
                            d.Blue = minB;
                            break;
                    }
                }
            }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// circular ripples around (cx,cy) inside the radius
        /// </summary>
        public static bool RadialRipple(ref Bitmap b, double amplitude, int waves, double radius, int cx, int cy)
        {
            // Only 24-bit RGB, non-negative radius and 1..16 waves; (0,0) means the middle. Pixels
            // beyond the radius or within 1 pixel of the centre are skipped, which also keeps the
            // division by dist away from zero.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (radius < 0) return false;
            if (waves < 1 | waves > 16) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 2;
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            Bitmap b2 = new Bitmap(wi + k * 2, hi + k * 2, b.PixelFormat);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(Color.LightGray);
            graph.DrawImageUnscaled(b, k, k);
            graph.Dispose();
            RectangleF rect = new RectangleF(0, 0, wi - 1, hi - 1);
            double dist, ang, x3, y3;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (dist > radius | dist < 1) continue;
                    ang = Math.Atan2(y - cy, x - cx);
                    // Dividing the angle shift by dist makes the movement along the circle
                    // amplitude·sin(...) pixels at any distance. With radius 100 and 4 waves, a
                    // pixel 6.25 from the centre moves by the full amplitude and one 12.5 away not
                    // at all; the pattern repeats every 25 pixels.
                    ang += amplitude * Math.Sin(2 * waves * dist / radius * Math.PI) / dist;
                    x3 = dist * Math.Cos(ang) + cx;
                    y3 = dist * Math.Sin(ang) + cy;
                    // Positions off the picture are clamped to the edge before the k shift into
                    // the light-gray-margined copy.
                    if (!rect.Contains((float)x3, (float)y3))
                    {
                        if (x3 < 0) x3 = 0;
                        if (x3 > wi - 1) x3 = wi - 1;
                        if (y3 < 0) y3 = 0;
                        if (y3 > hi - 1) y3 = hi - 1;
                    }
                    x3 += k;
                    y3 += k;
                    CopyPixel3(d, c, x, y, x3, y3);
                }
            DisposeAll(d, c, b2);
            return true;
        }

        /// <summary>
        /// copy pixels from a position shifted periodically by up to 'size'
        /// </summary>
        public static bool OffsetCopy(ref Bitmap b, int size, Stage mode)
        {
            // Only 24-bit RGB and size 2..100. The shift x mod period - size is a sawtooth from
            // -size to +size repeating every 2·size+1 pixels: size 2 gives shifts -2, -1, 0, 1, 2
            // for x = 0..4 and starts again at 5.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (size < 2 | size > 100) return false;
            int wi = b.Width;
            int hi = b.Height;
            int period = size * 2 + 1;
            int x2, y2;
            Bitmap b0 = b.Clone() as Bitmap;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    x2 = x;
                    y2 = y;
                    switch (mode)
                    {
                        case Stage.Horizontal:
                            x2 = x + x % period - size;
                            break;
                        case Stage.Vertical:
                            y2 = y + y % period - size;
                            break;
                        case Stage.Both:
                            x2 = x + x % period - size;
                            y2 = y + y % period - size;
                            break;
                    }
                    // The strict > 0 test treats the first row and column as outside, like the
                    // right and bottom edges; pixels whose source is outside keep their own
                    // colour.
                    if (x2 > 0 & x2 < wi & y2 > 0 & y2 < hi)
                    {
                        d.SetPixelOffsets(x, y);
                        c.SetPixelOffsets(x2, y2);
                        d.Red = c.Red;
                        d.Green = c.Green;
                        d.Blue = c.Blue;
                    }
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// shift pixels sideways depending on their angle and distance from (cx,cy)
        /// </summary>
        public static bool Displace(ref Bitmap b, int size, int cx, int cy)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (size < 2 | size > 100) return false;
            int wi = b.Width;
            int hi = b.Height;
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            int x2, y2;
            double ang, dist;
            Bitmap b0 = b.Clone() as Bitmap;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b0);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx);
                    // The cast binds before %, so the shift is size + ((int)(degrees + 0.2·dist)
                    // mod size), between size and 2·size-1 and always to the right; degrees run
                    // from 0 at the left of the centre to 360. Example: size 10, a pixel 50 right
                    // of the centre gives 180+10 = 190, mod 10 = 0, a shift of 10.
                    x2 = x + (int)((ang + Math.PI) * 180 / Math.PI + 0.2 * dist) % size + size;
                    y2 = y;
                    // Rows stay put; the y2 > 0 test leaves the first row unchanged, and a source
                    // past the right edge leaves its pixel as it was.
                    if (x2 > 0 & x2 < wi & y2 > 0 & y2 < hi)
                    {
                        d.SetPixelOffsets(x, y);
                        c.SetPixelOffsets(x2, y2);
                        d.Red = c.Red;
                        d.Green = c.Green;
                        d.Blue = c.Blue;
                    }
                }
            DisposeAll(d, c, b0);
            return true;
        }

        /// <summary>
        /// rings around (cx,cy) that shift the pixels along the radius
        /// </summary>
        public static bool Vortex(ref Bitmap b, int size, double cx, double cy)
        {
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            if (size < 2 | size > 100) return false;
            int wi = b.Width;
            int hi = b.Height;
            if (cx == 0 && cy == 0)
            {
                cx = wi / 2;
                cy = hi / 2;
            }
            int k = 1;
            double ang, dist, x3, y3;
            Bitmap b2 = new Bitmap(wi + k * 2, hi + k * 2, b.PixelFormat);
            Graphics graph = Graphics.FromImage(b2);
            graph.Clear(Color.Gray);
            graph.DrawImageUnscaled(b, k, k);
            graph.Dispose();
            RgbBitmapBuffer c = new RgbBitmapBuffer(b2);
            RgbBitmapBuffer d = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    ang = Math.Atan2(y - cy, x - cx);
                    // Each distance shrinks by size minus ((int)dist mod size), between 1 and
                    // size, in a sawtooth: size 10 maps 25 to 20 and 29 to 28. Within size of the
                    // centre the result can go negative and reads across the centre, e.g. 3
                    // becomes -4.
                    dist = dist + (int)dist % size - size;
                    x3 = dist * Math.Cos(ang) + cx;
                    y3 = dist * Math.Sin(ang) + cy;
                    // Only positions strictly inside the picture are copied; other pixels keep
                    // their colour.
                    if (x3 > 0 & x3 < wi - 1 & y3 > 0 & y3 < hi - 1)
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixel2(d, c, x, y, x3, y3);
                    }
                }
            DisposeAll(d, c, b2);
            return true;
        }

        /// <summary>
        /// cut a square around (cx,cy), turn it by turn*30 degrees and center it on a blue square
        /// </summary>
        public static Bitmap CreateHalo(Bitmap b, int cx, int cy, int radius, double turn)
        {
            // Builds a square of side 2·(int)(1.1·radius) with b drawn so (cx,cy) lands at its
            // centre and yellow where b does not reach: radius 100 gives a 220-pixel square with b
            // at (110-cx, 110-cy).
            double r2 = radius * 1.1;
            int half = (int)r2;
            Bitmap b1 = new Bitmap((int)r2 * 2, (int)r2 * 2, PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(b1);
            graph.Clear(Color.Yellow);
            graph.DrawImageUnscaled(b, half - cx, half - cy);
            graph.Dispose();
            // turn counts steps of 30 degrees in the opposite direction: turn 1 rotates by -30.
            turn = -turn * 30;
            // Rotate pads and enlarges the square and fills its corners with green; the turned
            // square is centred on a blue square of the pre-rotation size, which crops the
            // enlarged corners.
            Bitmap b2 = Rotate(b1, (float)turn, Color.Green);
            b1.Dispose();
            Bitmap b3 = new Bitmap((int)r2 * 2, (int)r2 * 2, PixelFormat.Format24bppRgb);
            graph = Graphics.FromImage(b3);
            graph.Clear(Color.Blue);
            graph.DrawImageUnscaled(b2, half - b2.Width / 2, half - b2.Height / 2);
            graph.Dispose();
            b2.Dispose();
            return b3;
        }

        /// <summary>
        /// CreateHalo followed by several turns around fixed points
        /// </summary>
        public static Bitmap CreateColorWheel(Bitmap b, int cx, int cy, int radius, double turn)
        {
            // Starts from CreateHalo and calls RotateAround seven times on the same bitmap with a
            // gray background: about the centre with 300, 60 and 0, about a point to the upper
            // right with 240, twice about a point to the upper left with 180 and 120, and about
            // the centre with 0 again.
            Bitmap b1 = CreateHalo(b, cx, cy, radius, turn);
            int wi = b1.Width;
            int hi = b1.Height;
            double mx = wi / 2.0;
            double my = hi / 2.0;
            double x, y;
            // The off-centre points lie 30 degrees to each side of straight up, at 0.9 of half the
            // shorter side from the centre: for a 220 square r is 99, giving about (159.5, 24.3)
            // and (60.5, 24.3).
            double r = Math.Min(mx, my) * 0.9;
            Color gray = Color.Gray;
            RotateAround(ref b1, mx, my, 300, gray);
            RotateAround(ref b1, mx, my, 60, gray);
            RotateAround(ref b1, mx, my, 0, gray);
            x = mx + r * Math.Cos(Math.PI / 3);
            y = my - r * Math.Sin(Math.PI / 3);
            RotateAround(ref b1, x, y, 240, gray);
            // y is reused, so the second point mirrors the first across the vertical centre line.
            x = mx - r * Math.Cos(Math.PI / 3);
            RotateAround(ref b1, x, y, 180, gray);
            RotateAround(ref b1, x, y, 120, gray);
            RotateAround(ref b1, mx, my, 0, gray);
            return b1;
        }

        /// <summary>
        /// draw frames from the outside in; X is the width of a frame, Y its opacity in percent
        /// (0 only leaves a gap)
        /// </summary>
        public static bool AddFrame(ref Bitmap b, Color color, params Point2D[] frames)
        {
            // Only 24-bit RGB. Frames run from the outside in, and offset is how far in the next
            // one starts: X below 1 is skipped without moving inward, and Y of 0 only moves inward
            // by X, leaving a gap.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            Region region;
            int offset = 0;
            SolidBrush sb = new SolidBrush(Color.Black);
            Graphics graph = Graphics.FromImage(b);
            for (int i = 0; i < frames.Length; i++)
            {
                if (frames[i].X < 1) continue;
                if (frames[i].Y == 0)
                {
                    offset += frames[i].X;
                    continue;
                }
                // A ring is the rectangle at the current offset minus the rectangle X further in.
                region = new Region(new Rectangle(offset, offset, wi - offset * 2, hi - offset * 2));
                region.Exclude(new Rectangle(offset + frames[i].X, offset + frames[i].X,
                    wi - offset * 2 - frames[i].X * 2, hi - offset * 2 - frames[i].X * 2));
                offset += frames[i].X;
                // Y is a percentage turned into alpha: 50 gives 127 and 100 gives 255, and
                // Color.FromArgb throws for alpha above 255, so Y above 100 fails. Example on
                // 200×200 with frames (5,100), (3,0), (4,50): an opaque ring 5 wide, a 3-pixel
                // gap, then a half-transparent ring from 8 to 12 pixels in.
                sb.Color = Color.FromArgb(frames[i].Y * 255 / 100, color);
                graph.FillRegion(sb, region);
                region.Dispose();
            }
            sb.Dispose();
            graph.Dispose();
            return true;
        }

        /// <summary>
        /// like CreateHalo, sized to hold a polygon with the given number of sides
        /// </summary>
        public static Bitmap CreateRadialHalo(Bitmap b, int sides, int cx, int cy, int radius, double turn)
        {
            // A regular polygon with inner radius r2 has outer radius r2/cos(π/sides), so the
            // square is sized to hold it: radius 100 with 6 sides gives r2 = 105 and a side of
            // 2·105/0.866 ≈ 242. The rest follows CreateHalo.
            double r2 = radius * 1.05;
            double cos = Math.Cos(Math.PI / sides);
            int size = (int)(r2 * 2 / cos);
            Bitmap b1 = new Bitmap(size, size, PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(b1);
            graph.Clear(Color.Yellow);
            graph.DrawImageUnscaled(b, b1.Width / 2 - cx, b1.Height / 2 - cy);
            graph.Dispose();
            turn = -turn * 30;
            Bitmap b2 = Rotate(b1, (float)turn, Color.Green);
            b1.Dispose();
            Bitmap b3 = new Bitmap(size, size, PixelFormat.Format24bppRgb);
            graph = Graphics.FromImage(b3);
            graph.Clear(Color.Blue);
            graph.DrawImageUnscaled(b2, (size - b2.Width) / 2, (size - b2.Height) / 2);
            graph.Dispose();
            b2.Dispose();
            return b3;
        }

        /// <summary>
        /// draw a histogram of the saturation of the bitmap
        /// </summary>
        public static bool DrawHistogram(Bitmap b, out Bitmap histogram)
        {
            // Only 24-bit RGB; otherwise histogram is null and false is returned. Counts the
            // saturation of every pixel in 256 bins and draws them on a 275×160 bitmap the caller
            // owns.
            if (b.PixelFormat != PixelFormat.Format24bppRgb)
            {
                histogram = null;
                return false;
            }
            int wi = b.Width;
            int hi = b.Height;
            int[] counts = new int[256];
            int h, s, l;
            RgbBitmapBuffer c = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    c.SetPixelOffsets(x, y);
                    RgbToHsl(c.Red, c.Green, c.Blue, out h, out s, out l);
                    counts[s]++;
                }
            c.Dispose();
            int max = -1;
            for (int i = 0; i < 256; i++)
                if (counts[i] > max)
                    max = counts[i];
            // Bars are scaled so the fullest bin is 140 pixels tall; the product goes through long
            // because count·140 exceeds int once a bin holds about 15.3 million pixels.
            for (int i = 0; i < 256; i++)
                counts[i] = (int)((long)counts[i] * 140 / max);
            histogram = new Bitmap(275, 160, PixelFormat.Format24bppRgb);
            Graphics graph = Graphics.FromImage(histogram);
            graph.Clear(Color.AntiqueWhite);
            Pen pen = new Pen(Color.Gray, 1);
            // Bin i is a vertical line at x = 10+i rising from the baseline at y = 150.
            for (int i = 0; i < 256; i++)
                graph.DrawLine(pen, 10 + i, 150, 10 + i, 150 - counts[i]);
            pen.Color = Color.Black;
            graph.DrawLine(pen, 8, 150, 8, 10);
            // The vertical axis has 21 ticks 7 pixels apart, spanning the same 140 pixels as the
            // tallest bar, with a longer tick on every second one.
            for (int i = 0; i <= 20; i++)
            {
                if (i % 2 == 0)
                    graph.DrawLine(pen, 8, 150 - 7 * i, 4, 150 - 7 * i);
                else
                    graph.DrawLine(pen, 8, 150 - 7 * i, 6, 150 - 7 * i);
            }
            graph.DrawLine(pen, 10, 150, 265, 150);
            // Horizontal ticks every 5 bins, longer every 25 and longest every 50.
            for (int i = 0; i <= 51; i++)
            {
                if (i % 10 == 0)
                    graph.DrawLine(pen, 10 + 5 * i, 150, 10 + 5 * i, 156);
                else if (i % 5 == 0)
                    graph.DrawLine(pen, 10 + 5 * i, 150, 10 + 5 * i, 154);
                else
                    graph.DrawLine(pen, 10 + 5 * i, 150, 10 + 5 * i, 152);
            }
            pen.Dispose();
            graph.Dispose();
            return true;
        }

        /// <summary>
        /// map the picture onto a half cylinder, keeping the alpha channel
        /// </summary>
        public static bool Magnify(ref Bitmap b)
        {
            // Same row mapping as Spherize, but through 32-bit ARGB buffers and without clearing,
            // so areas outside the disc keep the new bitmaps' initial contents instead of a
            // background colour. b is replaced by a 32-bit ARGB bitmap, so filters here that
            // require 24-bit RGB return false on the result.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            int k = 3;
            int size = Math.Max(wi, hi);
            RectangleF rect = new RectangleF(-1, -1, size + 1, size + 1);
            Bitmap b1 = new Bitmap(size + k * 2, size + k * 2, PixelFormat.Format32bppArgb);
            Graphics graph = Graphics.FromImage(b1);
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graph.DrawImage(b, k, k, size, size);
            graph.Dispose();
            Bitmap b2 = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            double root, x3, y3;
            double half = size / 2.0;
            Argb32BitmapBuffer c = new Argb32BitmapBuffer(b1);
            Argb32BitmapBuffer d = new Argb32BitmapBuffer(b2);
            for (int y = 1; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    root = Math.Sqrt(2 * half * y - y * y);
                    if (root == 0)
                        x3 = 0;
                    else
                        x3 = half * (x - half) / root + half;
                    y3 = y;
                    if (rect.Contains((float)x3, (float)y3))
                    {
                        x3 += k;
                        y3 += k;
                        CopyPixelArgb(d, c, x, y, x3, y3);
                    }
                }
            DisposeAll(d, c, b1);
            Bitmap b3 = new Bitmap(wi, hi, PixelFormat.Format32bppArgb);
            graph = Graphics.FromImage(b3);
            graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graph.DrawImage(b2, 0, 0, wi, hi);
            graph.Dispose();
            b2.Dispose();
            // The old bitmap is disposed before the ref takes the new one.
            b.Dispose();
            b = b3;
            return true;
        }

        /// <summary>
        /// stretch the lightness so that 'clip' percent (default 1.5) is cut at each end
        /// </summary>
        public static bool AutoLevel(ref Bitmap b, params double[] clip)
        {
            // Only 24-bit RGB. limit is the number of pixels clipped at each end of the lightness
            // histogram: 1.5% by default, or clip[0] percent when given; a 200×100 picture with
            // the default clips 300 pixels per end.
            if (b.PixelFormat != PixelFormat.Format24bppRgb) return false;
            int wi = b.Width;
            int hi = b.Height;
            double stretch = 1;
            int limit = (int)(wi * hi * 0.015);
            if (clip.Length != 0)
                limit = (int)(wi * hi * clip[0] / 100);
            int h, s, l, low, high;
            byte nr, ng, nb;
            double range, target, factor;
            int[] counts = new int[256];
            RgbBitmapBuffer c = new RgbBitmapBuffer(b);
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    c.SetPixelOffsets(x, y);
                    RgbToHsl(c.Red, c.Green, c.Blue, out h, out s, out l);
                    counts[l]++;
                }
            // low and high first serve as running totals and, once a total passes limit, take the
            // bin index where it happened.
            low = 0;
            for (int i = 0; i < 256; i++)
            {
                low += counts[i];
                if (low > limit)
                {
                    low = i;
                    break;
                }
            }
            high = 0;
            for (int i = 255; i >= 0; i--)
            {
                high += counts[i];
                if (high > limit)
                {
                    high = i;
                    break;
                }
            }
            // With stretch 1, target is 255 and factor = 255/range. Example low 30, high 220:
            // range 191 and factor ≈ 1.335, so lightness 30 maps to 0, 125 to 126 and 220 to 253.
            range = high - low + 1;
            target = range + stretch * (255 - range);
            factor = target / range;
            // The histogram is no longer needed, so counts is reused as the lightness lookup
            // table.
            for (int i = 0; i < 256; i++)
                counts[i] = ToByte(factor * (i - low));
            for (int y = 0; y < hi; y++)
                for (int x = 0; x < wi; x++)
                {
                    c.SetPixelOffsets(x, y);
                    // Each pixel goes to HSL, takes its new lightness from the table and comes
                    // back with hue and saturation kept.
                    RgbToHsl(c.Red, c.Green, c.Blue, out h, out s, out l);
                    l = counts[l];
                    HslToRgb(h, s, l, out nr, out ng, out nb);
                    c.Red = nr;
                    c.Green = ng;
                    c.Blue = nb;
                }
            c.Dispose();
            return true;
        }
    }
}
