/*
 * Checks the ImageFilters routines that build new pictures or lay a picture, colour, border or
 * curve over another. The inputs are small flat or two-colour pictures from Pics, and pixels are
 * read back as RGB triples. Each test builds its input, makes one call and compares a few chosen
 * pixels, sizes or formats with values that can be worked out by hand. Routines that take ref
 * Bitmap may swap the bitmap, so every read uses the variable after the call.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ImageProcessing;
using Xunit;
using static Pics;

public class CompositionTests
{
    [Fact]
    public void GeneratedPicturesAndBrushes()
    {
        // With squares of 2, (1,1) and (3,3) fall in squares of the default first colour, black,
        // while (2,0) falls in the next square along, which is white.
        Bitmap b = ImageFilters.CreateCheckerboard(8, 8, 2);
        Assert.Equal((0, 0, 0), Rgb(b, 1, 1));
        Assert.Equal((255, 255, 255), Rgb(b, 2, 0));
        Assert.Equal((0, 0, 0), Rgb(b, 3, 3));
        // With colours given, the first square takes the first colour and the square below it,
        // starting at row 2, takes the second.
        b = ImageFilters.CreateCheckerboard(8, 8, 2, Color.Red, Color.Blue);
        Assert.Equal((255, 0, 0), Rgb(b, 0, 0));
        Assert.Equal((0, 0, 255), Rgb(b, 0, 2));
        // The extra true is expected to darken the first-colour squares, keeping their channel sum
        // at or under 330, while the second-colour squares stay pure blue.
        b = ImageFilters.CreateCheckerboard(8, 8, 2, Color.Red, Color.Blue, true);
        var (r, g, bl) = Rgb(b, 0, 0);
        Assert.True(r + g + bl <= 330);
        Assert.Equal((0, 0, 255), Rgb(b, 2, 0));

        // Size 9 is expected to be refused and 10 accepted, and FillWithTexture keeps the same
        // limit.
        Assert.Null(ImageFilters.CreateTiledTexture(9, Color.Red));
        Assert.NotNull(ImageFilters.CreateTiledTexture(10, Color.Red));
        b = Flat(40, 40, Color.White);
        Assert.False(ImageFilters.FillWithTexture(ref b, 9, 0, Color.Red));
        Assert.True(ImageFilters.FillWithTexture(ref b, 10, 30, Color.Red));
        Assert.Equal((255, 0, 0), Rgb(b, 0, 0));

        var t = Edge(4, 4, 2, Color.Red, Color.Blue);
        var f = new Bitmap(8, 8, PixelFormat.Format24bppRgb);
        // Turning by 90 degrees a texture whose two colours meet at column 2 is expected to give
        // bands that run across: pixels along one row match, while pixels further down the same
        // column differ.
        using (var brush = ImageFilters.CreateRotatedTexture(t, 90))
        using (var gr = Graphics.FromImage(f))
            gr.FillRectangle(brush, 0, 0, 8, 8);
        Assert.Equal(Rgb(f, 1, 0), Rgb(f, 6, 0));
        Assert.NotEqual(Rgb(f, 1, 0), Rgb(f, 1, 3));

        // The gradient takes its size from the first two arguments and is expected to be dark on
        // the top row and near full red four rows down.
        b = ImageFilters.CreateGradientBitmap(10, 12, 8, 0);
        Assert.Equal(new Size(10, 12), b.Size);
        Assert.True(Rgb(b, 5, 0).Item1 < 40);
        Assert.True(Rgb(b, 5, 4).Item1 > 215);
    }

    [Fact]
    public void AddingAndBlendingPictures()
    {
        // Each mode adds the second picture's channels to the first and clamps at 255: 100+200
        // gives 255, 100+50 gives 150 and 100+10 gives 110, while the Only modes add one channel
        // and leave the others at 100.
        var modes = new[] { (Quality.RGB, (255, 150, 110)), (Quality.OnlyRed, (255, 100, 100)),
            (Quality.OnlyGreen, (100, 150, 100)), (Quality.OnlyBlue, (100, 100, 110)) };
        foreach (var (mode, sum) in modes)
        {
            var b = Flat(4, 4, Color.FromArgb(100, 100, 100));
            Assert.True(ImageFilters.AddBitmaps(b, Flat(4, 4, Color.FromArgb(200, 50, 10)), mode));
            Assert.Equal(sum, Rgb(b, 3, 2));
            b = Flat(6, 6, Color.FromArgb(100, 100, 100));
            // The last two arguments place the added picture at (4,3), so (5,3) gets the sum and
            // (3,3), left of the placed area, keeps 100.
            Assert.True(ImageFilters.AddBitmaps(b, Flat(4, 4, Color.FromArgb(200, 50, 10)), mode, 4, 3));
            Assert.Equal(sum, Rgb(b, 5, 3));
            Assert.Equal((100, 100, 100), Rgb(b, 3, 3));
        }
        // With no position given, pictures of different sizes are refused.
        Assert.False(ImageFilters.AddBitmaps(Flat(4, 4, Color.Red), Flat(3, 4, Color.Red), Quality.RGB));

        var c = Flat(8, 8, Color.Black);
        // The white square placed at (2,2) is expected to be fully white at its centre, still
        // black at its corner and in between one pixel in, so its edges fade.
        Assert.True(ImageFilters.BlendImages(c, Flat(4, 4, Color.White), 2, 2));
        Assert.Equal((255, 255, 255), Rgb(c, 4, 4));
        Assert.Equal((0, 0, 0), Rgb(c, 2, 2));
        Assert.InRange(Rgb(c, 3, 4).Item1, 100, 200);

        var d = Flat(8, 8, Color.Black);
        using (var g = Graphics.FromImage(d))
        {
            // Opacity 0.5 lays white over black at about half strength; the second call draws only
            // the 2x2 source rectangle at (4,4), so (5,5) is red and (6,6) stays black.
            ImageFilters.DrawWithColorMatrix(g, Flat(4, 4, Color.White), 0.5f, 0, 0);
            ImageFilters.DrawWithColorMatrix(g, Edge(4, 4, 2, Color.Red, Color.White), 1f, 4, 4, new Rectangle(0, 0, 2, 2));
        }
        Assert.InRange(Rgb(d, 1, 1).Item1, 126, 129);
        Assert.Equal((255, 0, 0), Rgb(d, 5, 5));
        Assert.Equal((0, 0, 0), Rgb(d, 6, 6));
    }

    [Fact]
    public void BordersAndFrames()
    {
        var b = Flat(40, 40, Color.White);
        // Circles carry their centre in Red and Green and their radius in Blue. (20,29) lies 9
        // from (20,20) and (1,38) lies about 1.4 from (0,39), so both stay white, while (20,31)
        // lies 11 out and takes full-strength black.
        Assert.True(ImageFilters.AddBorder(ref b, Color.Black, 255, new RgbTriple(20, 20, 10), new RgbTriple(0, 39, 3)));
        Assert.Equal(PixelFormat.Format24bppRgb, b.PixelFormat);
        Assert.Equal((255, 255, 255), Rgb(b, 20, 29));
        Assert.Equal((255, 255, 255), Rgb(b, 1, 38));
        Assert.Equal((0, 0, 0), Rgb(b, 20, 31));
        b = Flat(40, 40, Color.White);
        Assert.True(ImageFilters.AddBorder(ref b, Color.Black, 128, new RgbTriple(20, 20, 10)));
        // Strength 128 is expected to mix the black about halfway into the white outside the
        // circle.
        Assert.InRange(Rgb(b, 0, 0).Item1, 126, 128);

        b = Flat(20, 20, Color.White);
        // Rectangle(5,5,10,10) spans 5 to 14 on each axis, so (14,14) is inside and (15,15) is
        // outside; (2,2) lies just outside Rectangle(0,0,2,2).
        Assert.True(ImageFilters.AddRectBorders(ref b, Color.Red, 255, new Rectangle(5, 5, 10, 10), new Rectangle(0, 0, 2, 2)));
        Assert.Equal((255, 255, 255), Rgb(b, 14, 14));
        Assert.Equal((255, 255, 255), Rgb(b, 1, 1));
        Assert.Equal((255, 0, 0), Rgb(b, 15, 15));
        Assert.Equal((255, 0, 0), Rgb(b, 2, 2));

        b = Flat(20, 20, Color.White);
        // The expectations fit three bands running inward from the edge, 2, 3 and 2 wide at
        // strengths 100, 0 and 50: solid blue at x=1, untouched at x=4, half blue at x=6 and
        // untouched again at x=7.
        Assert.True(ImageFilters.AddFrame(ref b, Color.Blue, new Point2D { X = 2, Y = 100 },
            new Point2D { X = 3, Y = 0 }, new Point2D { X = 2, Y = 50 }));
        Assert.Equal((0, 0, 255), Rgb(b, 1, 10));
        Assert.Equal((255, 255, 255), Rgb(b, 4, 10));
        Assert.InRange(Rgb(b, 6, 10).Item1, 126, 129);
        Assert.Equal((255, 255, 255), Rgb(b, 7, 10));
    }

    [Fact]
    public void CurvesKeepColourWhereHighAndGrayWhereLow()
    {
        var b = Edge(4, 2, 2, Color.Red, Color.Blue);
        // Bit2 reads red and the curve maps 255 to 255 and 0 to 0, so the red pixel keeps its
        // colour and the blue pixel, whose red is 0, turns gray.
        Assert.True(ImageFilters.ApplyCurves(ref b, new float[] { 0, 128, 255 }, new float[] { 0, 0, 255 }, BitPosition.Bit2));
        Assert.Equal((255, 0, 0), Rgb(b, 0, 0));
        // The gray 29 here and the 76 below match 0.114 and 0.299 of 255, the blue and red weights
        // of the usual luma formula.
        Assert.Equal((29, 29, 29), Rgb(b, 3, 1));
        b = Edge(4, 2, 2, Color.Red, Color.Blue);
        Assert.True(ImageFilters.ApplyCurves(ref b, new float[] { 0, 255 }, new float[] { 0, 255 }, BitPosition.Bit0));
        Assert.Equal((76, 76, 76), Rgb(b, 0, 0));
        Assert.Equal((0, 0, 255), Rgb(b, 3, 1));
    }

    [Fact]
    public void HalosAndColorWheel()
    {
        var b = Flat(40, 40, Color.Black);
        using (var g = Graphics.FromImage(b)) g.FillRectangle(Brushes.White, 18, 18, 5, 5);
        // The halo around the white square covering 18 to 22 is expected to be 22 pixels square,
        // white at its centre (11,11) and black at (11,3), beyond the square.
        Bitmap h = ImageFilters.CreateHalo(b, 20, 20, 10, 0);
        Assert.Equal(new Size(22, 22), h.Size);
        Assert.Equal((255, 255, 255), Rgb(h, 11, 11));
        Assert.Equal((0, 0, 0), Rgb(h, 11, 3));
        h = ImageFilters.CreateRadialHalo(b, 6, 20, 20, 10, 0);
        Assert.Equal(new Size(24, 24), h.Size);
        Assert.Equal((255, 255, 255), Rgb(h, 12, 12));
        // The colour wheel is expected as a 24-bit 22x22 picture with mid gray in its corner.
        h = ImageFilters.CreateColorWheel(b, 20, 20, 10, 0);
        Assert.Equal(new Size(22, 22), h.Size);
        Assert.Equal(PixelFormat.Format24bppRgb, h.PixelFormat);
        Assert.Equal((128, 128, 128), Rgb(h, 0, 21));
    }
}
