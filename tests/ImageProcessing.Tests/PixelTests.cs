/*
 * Checks ImageFilters results against exact pixels, palette entries and sizes on tiny generated
 * bitmaps, and checks that the pixel buffer classes keep their writes. Each filter call hands the
 * picture through ref, so the tests read from the variable after asserting a true return.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using ImageProcessing;
using Xunit;
using static Pics;

public class PixelTests
{
    [Fact]
    public void BuffersWriteBackOnDispose()
    {
        var b = new Bitmap(9, 3, PixelFormat.Format24bppRgb);
        // Red goes to the pixel chosen by SetPixelOffsets (2, 1), and the indexer writes (3, 2)
        // directly; the second buffer, opened after the first is disposed, must see both values.
        using (var c = new RgbBitmapBuffer(b)) { c.SetPixelOffsets(2, 1); c.Red = 200; c[3, 2, ColorChannel.Green] = 7; }
        using (var c = new RgbBitmapBuffer(b)) { Assert.Equal(200, c[2, 1, ColorChannel.Red]); c.SetPixelOffsets(3, 2); Assert.Equal(7, c.Green); }
        var a = new Bitmap(9, 3, PixelFormat.Format32bppArgb);
        using (var c = new Argb32BitmapBuffer(a)) { c.SetPixelOffsets(4, 2); c.Alpha = 99; c.Blue = 5; }
        using (var c = new Argb32BitmapBuffer(a)) { Assert.Equal(99, c[4, 2, ColorChannel.Alpha]); Assert.Equal(5, c[4, 2, ColorChannel.Blue]); }
        var i8 = new Bitmap(9, 3, PixelFormat.Format8bppIndexed);
        using (var c = new Indexed8BitmapBuffer(i8)) c[5, 1] = 77;
        using (var c = new Indexed8BitmapBuffer(i8)) { Assert.Equal(77, c[5, 1]); Assert.Equal(0, c[4, 1]); }
        // At 1 bit per pixel, x = 8 is the first pixel of the second byte in its row, so the
        // neighbour checks cross a byte boundary and a row.
        var m = new Bitmap(9, 3, PixelFormat.Format1bppIndexed);
        using (var c = new MonoBitmapBuffer(m)) c[8, 2] = true;
        using (var c = new MonoBitmapBuffer(m)) { Assert.True(c[8, 2]); Assert.False(c[7, 2]); Assert.False(c[8, 1]); }
    }

    [Fact]
    public void ColourAdjustmentsFollowTheirFormulas()
    {
        var b = Flat(2, 1, Color.FromArgb(200, 100, 50));
        Assert.True(ImageFilters.Invert(ref b));
        // Each channel becomes 255 minus itself: 255 − 200 = 55, 255 − 100 = 155 and 255 − 50 =
        // 205.
        Assert.Equal((55, 155, 205), Rgb(b, 0, 0));
        b = Flat(2, 1, Color.FromArgb(200, 100, 50));
        Assert.True(ImageFilters.Grayscale(ref b));
        // 124 matches 0.299·200 + 0.587·100 + 0.114·50 = 124.2 cut to a whole number.
        Assert.Equal((124, 124, 124), Rgb(b, 1, 0));
        b = Flat(2, 1, Color.FromArgb(100, 100, 100));
        Assert.True(ImageFilters.ScaleChannels(ref b, 0.5, 1, 2));
        // The factors land in blue, green, red order: 100 × 2 = 200 ends up in red and 100 × 0.5 =
        // 50 in blue.
        Assert.Equal((200, 100, 50), Rgb(b, 0, 0));
        b = Flat(2, 1, Color.Red);
        Assert.True(ImageFilters.HueShift(ref b, 120));
        // Turning red by 120 degrees of hue lands on green.
        Assert.Equal((0, 254, 0), Rgb(b, 0, 0));
        b = Flat(2, 1, Color.FromArgb(10, 20, 30));
        Assert.True(ImageFilters.Brightness(ref b, 1.5));
        // Each channel rises by the same 127: 10 + 127 = 137, 20 + 127 = 147 and 30 + 127 = 157.
        Assert.Equal((137, 147, 157), Rgb(b, 0, 0));
        b = Flat(2, 1, Color.FromArgb(64, 64, 64));
        Assert.True(ImageFilters.Gamma(ref b, 2));
        // 255 × (64 / 255)^(1/2) ≈ 127.7, which rounds to the expected 128.
        Assert.Equal((128, 128, 128), Rgb(b, 0, 0));
        b = Flat(2, 1, Color.FromArgb(100, 160, 127));
        Assert.True(ImageFilters.Contrast(ref b, 1));
        Assert.Equal((17, 255, 125), Rgb(b, 0, 0));
        b = Flat(2, 1, Color.FromArgb(200, 100, 50));
        Assert.True(ImageFilters.Sepia(ref b, 40));
        Assert.Equal((229, 89, 19), Rgb(b, 0, 0));
        b = Flat(2, 1, Color.FromArgb(100, 100, 100));
        Assert.True(ImageFilters.Saturate(ref b, 20));
        Assert.Equal((151, 151, 151), Rgb(b, 0, 0));
    }

    [Fact]
    public void ChangePixelsRunsACallersOperationInRgbOrder()
    {
        var b = Flat(3, 2, Color.FromArgb(1, 2, 3));
        ImageFilters.PixelOperation op = (ref byte r, ref byte g, ref byte bl, double[] p) => { r = (byte)p[0]; bl = (byte)(g + p[1]); };
        Assert.True(ImageFilters.ChangePixels(ref b, op, 40, 8));
        // The operation receives the channels as r, g, b and the extra numbers in order as p, so r
        // = 40, g keeps 2 and blue = 2 + 8 = 10.
        Assert.Equal((40, 2, 10), Rgb(b, 2, 1));
        b = Flat(3, 2, Color.Red, PixelFormat.Format32bppArgb);
        Assert.False(ImageFilters.ChangePixels(ref b, op, 40, 8));
    }

    [Fact]
    public void PalettesOfIndexedPictures()
    {
        var b = new Bitmap(4, 4, PixelFormat.Format8bppIndexed);
        Assert.True(ImageFilters.MakeGrayscalePalette(b));
        // The grey palette maps index n to (n, n, n).
        Assert.Equal(Color.FromArgb(100, 100, 100).ToArgb(), b.Palette.Entries[100].ToArgb());
        Assert.True(ImageFilters.DualToneGradient(b, Color.Red, Color.Blue));
        Assert.Equal(Color.Red.ToArgb(), b.Palette.Entries[0].ToArgb());
        // Entries fade linearly from the first colour to the second: at index 127, red is 255 −
        // 127 = 128 and blue is 127.
        Assert.Equal(Color.FromArgb(128, 0, 127).ToArgb(), b.Palette.Entries[127].ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), b.Palette.Entries[255].ToArgb());
        Bitmap s = ImageFilters.CreatePaletteSwatch(b);
        // The red and blue samples show entry 0 at the top left and entry 255 toward the bottom
        // right.
        Assert.Equal(new Size(167, 167), s.Size);
        Assert.Equal((255, 0, 0), Rgb(s, 8, 8));
        Assert.Equal((0, 0, 255), Rgb(s, 158, 158));
        var rgb = Flat(4, 4, Color.Red);
        Assert.False(ImageFilters.MakeGrayscalePalette(rgb));
        Assert.False(ImageFilters.DualToneGradient(rgb, Color.Red, Color.Blue));
    }

    [Fact]
    public void HistogramLevelsAndHsl()
    {
        int h, s, l;
        byte r, g, bl;
        foreach (var c in new[] { Color.Red, Color.Lime, Color.Blue, Color.FromArgb(200, 100, 50) })
        {
            ImageFilters.RgbToHsl(c.R, c.G, c.B, out h, out s, out l);
            ImageFilters.HslToRgb(h, s, l, out r, out g, out bl);
            // A round trip may come back one lower than the input, but never higher.
            Assert.InRange(c.R - r, 0, 1);
            Assert.InRange(c.G - g, 0, 1);
            Assert.InRange(c.B - bl, 0, 1);
        }
        ImageFilters.RgbToHsl(0, 0, 255, out h, out s, out l);
        // Hue is in degrees, and saturation and lightness are on a 0–255 scale; 127 is half of 255
        // rounded down.
        Assert.Equal((240, 255, 127), (h, s, l));

        var b = Edge(10, 10, 5, Color.FromArgb(100, 100, 100), Color.FromArgb(150, 150, 150));
        // Greys 100 and 150 are stretched apart to near black and near white.
        Assert.True(ImageFilters.AutoLevel(ref b, 0));
        Assert.True(Rgb(b, 0, 0).Item1 < 10);
        Assert.True(Rgb(b, 9, 0).Item1 > 245);

        Bitmap hist;
        Assert.True(ImageFilters.DrawHistogram(b, out hist));
        Assert.Equal(new Size(275, 160), hist.Size);
        Assert.Equal((128, 128, 128), Rgb(hist, 10, 149));
        // For a 32bpp ARGB picture, DrawHistogram returns false and sets its out bitmap to null.
        Assert.False(ImageFilters.DrawHistogram(Flat(2, 2, Color.Red, PixelFormat.Format32bppArgb), out hist));
        Assert.Null(hist);
    }

    [Fact]
    public void PerfTimerMeasuresASleep()
    {
        PerfTimer.MeasureElapsed();
        double first = PerfTimer.ElapsedMilliseconds;
        Thread.Sleep(50);
        PerfTimer.MeasureElapsed();
        // Only the difference between two readings is checked, so the test holds whatever point
        // the timer counts from.
        Assert.True(PerfTimer.ElapsedMilliseconds - first >= 50);
    }
}
