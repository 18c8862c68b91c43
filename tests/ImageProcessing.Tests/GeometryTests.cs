/*
 * Checks the ImageFilters resampling, warping and geometry routines on small pictures whose
 * expected pixels can be worked out. Pattern gives each pixel its own colour from its coordinates,
 * Marked lights one white pixel on black, and AssertSame compares two pictures pixel by pixel. A
 * case either runs a warp with zero strength and expects the picture back, runs it on a flat
 * picture and expects no change, or follows one marked pixel to where the mapping should put it.
 * The CopyPixel checks trace the weights of Interpolate directly through RgbBitmapBuffer and
 * Argb32BitmapBuffer views.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ImageProcessing;
using Xunit;
using static Pics;

public class GeometryTests
{
    /// <summary>
    /// Red and green step by 30 per column and row, so in the 8x8 pictures used here neighbouring
    /// pixels always differ and red and green stay within 255.
    /// </summary>
    static Bitmap Pattern(int w, int h)
    {
        var b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                b.SetPixel(x, y, Color.FromArgb(x * 30, y * 30, (x * y * 7) % 256));
        return b;
    }

    static Bitmap Marked(int w, int h, int x, int y)
    {
        var b = Flat(w, h, Color.Black);
        b.SetPixel(x, y, Color.White);
        return b;
    }

    /// <summary>
    /// Sizes are compared first, so the pixel loop never reads outside either picture.
    /// </summary>
    static void AssertSame(Bitmap e, Bitmap a)
    {
        Assert.Equal(e.Size, a.Size);
        for (int y = 0; y < e.Height; y++)
            for (int x = 0; x < e.Width; x++)
                Assert.Equal(Rgb(e, x, y), Rgb(a, x, y));
    }

    [Fact]
    public void SwirlTurnsAndEachPhaseGivesThePictureBackAtZero()
    {
        foreach (Phase p in new[] { Phase.First, Phase.Second, Phase.Third, Phase.Fourth, Phase.Fifth, Phase.Sixth })
        {
            var b = Pattern(8, 8);
            // A swirl of angle 0 is expected to give the picture back unchanged in every phase.
            ImageFilters.Swirl(ref b, 0, Color.Black, p);
            AssertSame(Pattern(8, 8), b);
        }
        var f = Flat(8, 8, Color.FromArgb(40, 80, 120));
        // A flat picture swirled with its own colour as background has nothing that could change,
        // whatever the angle.
        ImageFilters.Swirl(ref f, 33, Color.FromArgb(40, 80, 120), Phase.Sixth);
        AssertSame(Flat(8, 8, Color.FromArgb(40, 80, 120)), f);

        var m = Marked(10, 10, 7, 5);
        // A 90 degree swirl is expected to move the mark at (7,5) to (5,7), the same place where
        // the RotateAround case further down expects it.
        ImageFilters.Swirl(ref m, 90, Color.Black, Phase.First);
        Assert.Equal((255, 255, 255), Rgb(m, 5, 7));
        Assert.Equal((0, 0, 0), Rgb(m, 7, 5));
    }

    [Fact]
    public void CopyPixelsGiveTheSourceAtWholeCoordinates()
    {
        var s = Marked(6, 6, 2, 3);
        var t = new Bitmap(6, 6, PixelFormat.Format24bppRgb);
        using (var c = new RgbBitmapBuffer(s))
        using (var d = new RgbBitmapBuffer(t))
        {
            // (2.4,2.6) is nearest to the marked pixel (2,3), so white is expected.
            ImageFilters.CopyPixel(d, c, 0, 0, 2.4, 2.6);
            // At whole coordinates each kernel gives the source pixel weight 1 and the others 0.
            // With n=2 and sx=2, x0 is 2 and Linear gives 1 and 0. With n=4, x0 is 1 and distances
            // 1, 0, -1 and -2 give Cubic weights 0, 1, 0 and 0 for any a, and Lanczos2 is near
            // zero at ±1, since sin(pi) is about 0.
            ImageFilters.CopyPixel2(d, c, 1, 0, 2, 3);
            ImageFilters.CopyPixel3(d, c, 2, 0, 2, 3);
            ImageFilters.CopyPixel4(d, c, 3, 0, 2, 3);
            ImageFilters.CopyPixel5(d, c, 4, 0, 2, 3);
            // These sample whole coordinates next to the mark, so they must come out black.
            ImageFilters.CopyPixel3(d, c, 0, 1, 3, 3);
            ImageFilters.CopyPixel5(d, c, 1, 1, 2, 2);
            // Halfway between (2,3) and (3,3), Linear weights are 0.5 and 0.5, so 255*0.5 plus the
            // 0.5 rounding term gives 128.
            ImageFilters.CopyPixel2(d, c, 2, 1, 2.5, 3);
            ImageFilters.CopyPixel6(d, c, 3, 1, 2, 3);
            ImageFilters.CopyPixel6(d, c, 4, 1, 3, 3);
            // With a=-1, the distances 1.5, 0.5, -0.5 and -1.5 weigh -0.125, 0.625, 0.625 and
            // -0.125, summing to 1. Only the mark at x=2 is lit, giving 255*0.625 = 159.375, and
            // after adding 0.5 the expected byte is 159.
            ImageFilters.CopyPixel4(d, c, 5, 1, 2.5, 3);
        }
        for (int x = 0; x < 5; x++)
            Assert.Equal((255, 255, 255), Rgb(t, x, 0));
        Assert.Equal((0, 0, 0), Rgb(t, 0, 1));
        Assert.Equal((0, 0, 0), Rgb(t, 1, 1));
        Assert.Equal((128, 128, 128), Rgb(t, 2, 1));
        Assert.Equal((255, 255, 255), Rgb(t, 3, 1));
        Assert.Equal((0, 0, 0), Rgb(t, 4, 1));
        Assert.Equal((159, 159, 159), Rgb(t, 5, 1));

        var a = Flat(4, 4, Color.FromArgb(0, 0, 0, 0), PixelFormat.Format32bppArgb);
        var a2 = Flat(4, 4, Color.White, PixelFormat.Format32bppArgb);
        using (var c = new Argb32BitmapBuffer(a2))
        using (var d = new Argb32BitmapBuffer(a))
        {
            c[1, 1, ColorChannel.Alpha] = 0;
            // Alpha is interpolated as well. Sampling (1,1), whose alpha was set to 0, gives alpha
            // 0, sampling (2,1) gives opaque white, and halfway between them gives 0.5*255 + 0.5 =
            // 128.
            ImageFilters.CopyPixelArgb(d, c, 0, 0, 1, 1);
            ImageFilters.CopyPixelArgb(d, c, 1, 0, 2, 1);
            ImageFilters.CopyPixelArgb(d, c, 2, 0, 1.5, 1);
        }
        Assert.Equal(0, a.GetPixel(0, 0).A);
        Assert.Equal(Color.White.ToArgb(), a.GetPixel(1, 0).ToArgb());
        Assert.Equal(128, a.GetPixel(2, 0).A);
    }

    [Fact]
    public void DistortionsKeepAFlatPictureAndMagnifyKeepsAlpha()
    {
        Color c = Color.FromArgb(40, 80, 120);
        var b = Flat(12, 12, c);
        // Each distortion runs with zero strength or on a flat picture whose background is its own
        // colour, so none may change a pixel.
        Assert.True(ImageFilters.Ripple(ref b, 0.2, 0, 0, c));
        Assert.True(ImageFilters.Bulge(ref b, 3, 0, 0, c));
        Assert.True(ImageFilters.Twirl(ref b, 0, 0, 5, c));
        Assert.True(ImageFilters.RadialRipple(ref b, 3, 2, 4, 0, 0));
        Assert.True(ImageFilters.Vortex(ref b, 3, 0, 0));
        AssertSame(Flat(12, 12, c), b);
        // Polar with 40 and 5 is expected to grow the picture to 82x82 and keep it flat.
        Assert.True(ImageFilters.Polar(ref b, true, 40, 5, c));
        AssertSame(Flat(82, 82, c), b);

        var m = Flat(12, 12, Color.Red);
        // Magnify is expected to return a 32-bit picture that is transparent at the corner and
        // opaque red at the centre.
        Assert.True(ImageFilters.Magnify(ref m));
        Assert.Equal(PixelFormat.Format32bppArgb, m.PixelFormat);
        Assert.Equal(0, m.GetPixel(0, 0).A);
        Assert.Equal(Color.Red.ToArgb(), m.GetPixel(6, 6).ToArgb());
    }

    [Fact]
    public void WaveMovesAlongItsAlignment()
    {
        // The columns differ only in red, so a wave that moves pixels along columns cannot change
        // the picture, while one that moves them across columns does.
        var cols = Flat(12, 12, Color.Black);
        using (var g = Graphics.FromImage(cols))
            for (int x = 0; x < 12; x++)
                g.FillRectangle(new SolidBrush(Color.FromArgb(x * 20, 0, 0)), x, 0, 1, 12);
        var b = (Bitmap)cols.Clone();
        // Horizontal alignment is expected to leave this picture as it is, while Vertical and Both
        // change (5,3).
        Assert.True(ImageFilters.Wave(ref b, Alignment.Horizontal, 2, 30));
        AssertSame(cols, b);
        b = (Bitmap)cols.Clone();
        Assert.True(ImageFilters.Wave(ref b, Alignment.Vertical, 2, 30));
        Assert.NotEqual(Rgb(cols, 5, 3), Rgb(b, 5, 3));
        b = (Bitmap)cols.Clone();
        Assert.True(ImageFilters.Wave(ref b, Alignment.Both, 2, 30));
        Assert.NotEqual(Rgb(cols, 5, 3), Rgb(b, 5, 3));
    }

    [Fact]
    public void GeometrySizesAndMarkedPixels()
    {
        // A 10x6 picture rotated 90 degrees is expected to come back at 8x12, and a skew of 4
        // grows the skewed side by 4 whatever its sign.
        Assert.Equal(new Size(20, 12), ImageFilters.Resize(Flat(10, 6, Color.Red), 2, InterpolationMode.NearestNeighbor).Size);
        Assert.Equal(new Size(8, 12), ImageFilters.Rotate(Flat(10, 6, Color.Red), 90, Color.Black).Size);
        var b = Flat(10, 6, Color.Red);
        Assert.True(ImageFilters.Skew(ref b, 4, Polarity.Horizontal, Color.White));
        Assert.Equal(new Size(14, 6), b.Size);
        b = Flat(10, 6, Color.Red);
        Assert.True(ImageFilters.Skew(ref b, -4, Polarity.Vertical, Color.White));
        Assert.Equal(new Size(10, 10), b.Size);

        b = Marked(10, 10, 7, 5);
        // With cos of 90 degrees about 0 and sin 1, target (5,7) maps to x3 = 2*1+5 = 7 and y3 =
        // 0-0+5 = 5, which is the mark. Target (0,0) maps to (0,10), past hi-0.5 = 9.5, so it
        // keeps the red background from Clear.
        Assert.True(ImageFilters.RotateAround(ref b, 5, 5, 90, Color.Red));
        Assert.Equal((255, 255, 255), Rgb(b, 5, 7));
        Assert.Equal((0, 0, 0), Rgb(b, 7, 5));
        Assert.Equal((255, 0, 0), Rgb(b, 0, 0));

        b = Marked(8, 8, 1, 1);
        // With tiles of 2, the lone mark at (1,1) is expected to stay within the top-left 2x2 tile
        // and to appear exactly once.
        Assert.True(ImageFilters.TileShuffle(ref b, 2));
        int lit = 0;
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                if (Rgb(b, x, y).Item1 == 255) { lit++; Assert.True(x < 2 && y < 2); }
        Assert.Equal(1, lit);

        b = Marked(21, 21, 10, 10);
        // The pixel right of the centre is expected to share the centre's value, a blend strictly
        // between black and white.
        Assert.True(ImageFilters.PolarPixelate(ref b, 4, 30, 10, 10));
        Assert.InRange(Rgb(b, 11, 10).Item1, 1, 254);
        Assert.Equal(Rgb(b, 10, 10), Rgb(b, 11, 10));

        b = Marked(20, 9, 12, 4);
        // The mark at (12,4) is expected to move two or three pixels left and to leave its old
        // place black.
        Assert.True(ImageFilters.Displace(ref b, 2, 10, 4));
        Assert.True(Rgb(b, 9, 4).Item1 == 255 || Rgb(b, 10, 4).Item1 == 255);
        Assert.Equal((0, 0, 0), Rgb(b, 12, 4));

        var q = Flat(20, 20, Color.Black);
        using (var g = Graphics.FromImage(q)) g.FillRectangle(Brushes.White, 0, 0, 10, 10);
        b = (Bitmap)q.Clone();
        // Trail and Echo are each expected to carry the white square's brightness to (12,12), just
        // past the square, while (17,12), further out, stays dark.
        Assert.True(ImageFilters.Trail(ref b, 0.5f, 20, 20));
        Assert.True(Rgb(b, 12, 12).Item1 > 200);
        Assert.True(Rgb(b, 17, 12).Item1 < 50);
        b = (Bitmap)q.Clone();
        Assert.True(ImageFilters.Echo(ref b, 0.5f, 0, 20, 20));
        Assert.True(Rgb(b, 12, 12).Item1 > 200);
        Assert.True(Rgb(b, 17, 12).Item1 < 50);
    }

    [Fact]
    public void MirrorTileCornersAndOffsetCopyStages()
    {
        // Each corner mode doubles the 4x3 picture to 8x6 and puts the mark at the named corner,
        // with four mirrored copies lit; only TopLeft also lights the far corner (7,5).
        var corners = new[] { (Orientation.TopLeft, 0, 0), (Orientation.TopRight, 4, 0), (Orientation.BottomLeft, 0, 3), (Orientation.BottomRight, 4, 3) };
        foreach (var (mode, x, y) in corners)
        {
            var b = Marked(4, 3, 0, 0);
            Assert.True(ImageFilters.MirrorTile(ref b, mode));
            Assert.Equal(new Size(8, 6), b.Size);
            Assert.Equal((255, 255, 255), Rgb(b, x, y));
            int lit = 0;
            for (int j = 0; j < 6; j++)
                for (int i = 0; i < 8; i++)
                    if (Rgb(b, i, j).Item1 == 255) lit++;
            Assert.Equal(4, lit);
            Assert.Equal(mode == Orientation.TopLeft, Rgb(b, 7, 5).Item1 == 255);
        }
        // OffsetCopy by 2 is expected to move the mark at (6,6) left, up or both, and to leave its
        // old place black.
        var stages = new[] { (Stage.Horizontal, 4, 6), (Stage.Vertical, 6, 4), (Stage.Both, 4, 4) };
        foreach (var (mode, x, y) in stages)
        {
            var b = Marked(10, 10, 6, 6);
            Assert.True(ImageFilters.OffsetCopy(ref b, 2, mode));
            Assert.Equal((255, 255, 255), Rgb(b, x, y));
            Assert.Equal((0, 0, 0), Rgb(b, 6, 6));
        }
    }

    [Fact]
    public void StrokesRedrawThePictureFromItsOwnColours()
    {
        Color c = Color.FromArgb(200, 100, 50);
        foreach (State s in new[] { State.Level, State.Level_2, State.Sin_1, State.Sin_2 })
        {
            var b = Flat(20, 20, c);
            // Waves and blinds redraw the picture from its own colours, so a flat picture stays
            // flat, while across the black and white split at x=10 blinds must give an in-between
            // value.
            Assert.True(ImageFilters.DrawWaves(ref b, s, 5, 8));
            AssertSame(Flat(20, 20, c), b);
            b = Flat(20, 20, c);
            Assert.True(ImageFilters.Blinds(ref b, s, 5, 8));
            AssertSame(Flat(20, 20, c), b);
            b = Edge(20, 20, 10, Color.Black, Color.White);
            Assert.True(ImageFilters.Blinds(ref b, s, 5, 8));
            Assert.InRange(Rgb(b, 10, 2).Item1, 1, 254);
        }
        var p = Flat(20, 20, c);
        // PaintStrokes is expected to push the channels apart, 200 to 229, 100 to 89 and 50 to 19,
        // and to leave no pixel at the original colour.
        Assert.True(ImageFilters.PaintStrokes(ref p, 8, 8, 200));
        Assert.Equal((229, 89, 19), Rgb(p, 10, 10));
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 20; x++)
                Assert.NotEqual((200, 100, 50), Rgb(p, x, y));
    }
}
