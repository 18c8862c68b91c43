/*
 * Checks the ImageFilters convolution and neighbourhood filters on tiny pictures whose expected
 * pixels can be worked by hand. The inputs are flat grays, two-colour edges split at a column, and
 * a 9x9 gray picture holding one white pixel. Each case builds a fresh picture, runs one filter
 * through ref, since the bitmap may be replaced, and reads single pixels with Rgb. Filters that
 * take different extra arguments are wrapped as ImageFiltersCall delegates, so one loop can run
 * several of them over the same input.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ImageProcessing;
using Xunit;
using static Pics;

public class FilterTests
{
    [Fact]
    public void ConvolutionKeepsFlatAreasFindsEdgesAndInverts()
    {
        var b = Flat(6, 6, Color.FromArgb(90, 90, 90));
        Assert.True(ImageFilters.Laplacian(ref b, false));
        // A flat picture has no Laplacian response, which is expected to show as 127, and as 128,
        // that is 255 minus 127, when the flag is set.
        Assert.Equal((127, 127, 127), Rgb(b, 0, 5));
        b = Flat(6, 6, Color.FromArgb(90, 90, 90));
        Assert.True(ImageFilters.Laplacian(ref b, true));
        Assert.Equal((128, 128, 128), Rgb(b, 3, 3));
        b = Edge(6, 6, 3, Color.Black, Color.White);
        // Outline detection is expected to give black just left of the split at x=3, white just
        // right of it, and mid gray 127 where the picture is flat.
        Assert.True(ImageFilters.OutlineDetect(ref b, false));
        Assert.Equal((0, 0, 0), Rgb(b, 2, 2));
        Assert.Equal((255, 255, 255), Rgb(b, 3, 2));
        Assert.Equal((127, 127, 127), Rgb(b, 0, 2));
        b = Edge(6, 6, 3, Color.Black, Color.White);
        // With the flag set, Sobel is expected to show flat areas white and the edge black.
        Assert.True(ImageFilters.SobelEdge(ref b, true));
        Assert.Equal((255, 255, 255), Rgb(b, 0, 2));
        Assert.Equal((0, 0, 0), Rgb(b, 3, 2));
        b = Edge(6, 6, 3, Color.Black, Color.FromArgb(90, 90, 90));
        // The 3x3 average at (2,2) covers columns 1 to 3, one of them at 90, so 3*90/9 gives 30.
        Assert.True(ImageFilters.BoxBlur(ref b, 1));
        Assert.Equal((30, 30, 30), Rgb(b, 2, 2));
    }

    [Fact]
    public void ProcessWithMatrixTakesRowsDownAndClampsAtTheEdge()
    {
        var b = Edge(4, 3, 2, Color.Black, Color.FromArgb(40, 80, 120));
        // Giving (1,0) a red of 200 makes row 0 differ from row 1, so the second matrix can show
        // which way its rows point.
        using (var c = new RgbBitmapBuffer(b)) c[1, 0, ColorChannel.Red] = 200;
        // w[1,2] is the centre row and the right column, so each pixel takes twice its right
        // neighbour, divided by 2, plus 1. (1,1) takes (2,1) and becomes (41,81,121), (0,1) takes
        // the black (1,1) and becomes (1,1,1), and (3,1) clamps x=4 back to 3 and takes itself.
        int[,] right = { { 0, 0, 0 }, { 0, 0, 2 }, { 0, 0, 0 } };
        Assert.True(ImageFilters.ProcessWithMatrix(ref b, right, 2, 1));
        Assert.Equal((41, 81, 121), Rgb(b, 1, 1));
        Assert.Equal((41, 81, 121), Rgb(b, 3, 1));
        Assert.Equal((1, 1, 1), Rgb(b, 0, 1));
        // w[0,1] is the top row and centre column, so each pixel takes the one above it. (0,1)
        // takes (0,0), which the first pass set from (1,0)'s red 200 to (201,1,1), and (0,0)
        // clamps y=-1 to 0 and keeps its own value.
        int[,] up = { { 0, 1, 0 }, { 0, 0, 0 }, { 0, 0, 0 } };
        Assert.True(ImageFilters.ProcessWithMatrix(ref b, up, 1, 0));
        Assert.Equal((201, 1, 1), Rgb(b, 0, 1));
        Assert.Equal((201, 1, 1), Rgb(b, 0, 0));
    }

    [Fact]
    public void BlurRegionSoftensInsideOnlyAndSmudgePushesAway()
    {
        var b = Edge(10, 10, 5, Color.Black, Color.FromArgb(90, 90, 90));
        // Only the top half is blurred. (4,2) sees one 90 column out of three, giving 30, and
        // (5,4) sees two, giving 60, while row 5 lies outside the region and keeps its sharp edge.
        Assert.True(ImageFilters.BlurRegion(ref b, 1, new Rectangle(0, 0, 10, 5)));
        Assert.Equal((30, 30, 30), Rgb(b, 4, 2));
        Assert.Equal((60, 60, 60), Rgb(b, 5, 4));
        Assert.Equal((0, 0, 0), Rgb(b, 4, 5));
        Assert.Equal((90, 90, 90), Rgb(b, 5, 5));

        b = Edge(10, 10, 5, Color.FromArgb(100, 100, 100), Color.FromArgb(200, 200, 200));
        // Amount 0 leaves the picture as it is. Amount 1 pushes the two sides of the split apart,
        // 100 down to 67 and 200 up to 234, while (2,4), further from the edge, keeps 100.
        Assert.True(ImageFilters.Smudge(ref b, 0, 100));
        Assert.Equal((100, 100, 100), Rgb(b, 4, 4));
        Assert.True(ImageFilters.Smudge(ref b, 1, 100));
        Assert.Equal((67, 67, 67), Rgb(b, 4, 4));
        Assert.Equal((234, 234, 234), Rgb(b, 5, 4));
        Assert.Equal((100, 100, 100), Rgb(b, 2, 4));
    }

    [Fact]
    public void NeighbourhoodFiltersTameALoneNoisyPixel()
    {
        Bitmap b;
        // A 3x3 window holding eight 100s and one 255 has 100 as its median, majority, sorted
        // median and mode, so the white pixel vanishes.
        foreach (var f in new ImageFiltersCall[] { (ref Bitmap x) => ImageFilters.MedianFilter(ref x, 1),
            (ref Bitmap x) => ImageFilters.MajorityFilter(ref x, 1), (ref Bitmap x) => ImageFilters.SortedMedianFilter(ref x, 1),
            (ref Bitmap x) => ImageFilters.ModeFilter(ref x, 1) })
        {
            b = Noisy();
            Assert.True(f(ref b));
            Assert.Equal((100, 100, 100), Rgb(b, 4, 4));
        }
        // These smoothing filters are expected to lower the white pixel without bringing it down
        // to 100, and to leave (1,1), away from it, at about 100.
        foreach (var f in new ImageFiltersCall[] { (ref Bitmap x) => ImageFilters.MinRangeSmooth(ref x, 1),
            (ref Bitmap x) => ImageFilters.Smooth(ref x, 1), (ref Bitmap x) => ImageFilters.LogBlur(ref x, 1, 0),
            (ref Bitmap x) => ImageFilters.SoftenWithOutline(ref x, 1, 1f, Color.Black) })
        {
            b = Noisy();
            Assert.True(f(ref b));
            Assert.InRange(Rgb(b, 4, 4).Item1, 101, 200);
            Assert.InRange(Rgb(b, 1, 1).Item1, 99, 100);
        }
        // at 5 no whole quadrant around (3,3) fits in 9x9: the pixel keeps its value
        foreach (var f in new ImageFiltersCall[] { (ref Bitmap x) => ImageFilters.MinRangeSmooth(ref x, 5),
            (ref Bitmap x) => ImageFilters.SortedMedianFilter(ref x, 5), (ref Bitmap x) => ImageFilters.ModeFilter(ref x, 5),
            (ref Bitmap x) => ImageFilters.Smooth(ref x, 5) })
        {
            b = Noisy();
            Assert.True(f(ref b));
            Assert.Equal((100, 100, 100), Rgb(b, 3, 3));
        }
        b = Noisy();
        // The 3x3 window around (3,5) includes the white pixel at (4,4), so its maximum is 255.
        // The middle, 177, is the midpoint of 100 and 255 with the half dropped, and the minimum
        // at (4,4) is 100.
        Assert.True(ImageFilters.RankFilter(ref b, 1, Severity.Maximum));
        Assert.Equal((255, 255, 255), Rgb(b, 3, 5));
        b = Noisy();
        Assert.True(ImageFilters.RankFilter(ref b, 1, Severity.Middle));
        Assert.Equal((177, 177, 177), Rgb(b, 3, 5));
        b = Noisy();
        Assert.True(ImageFilters.RankFilter(ref b, 1, Severity.Minimum));
        Assert.Equal((100, 100, 100), Rgb(b, 4, 4));
    }

    /// <summary>
    /// Lets filters with different extra arguments be called in the loops above through one ref
    /// Bitmap signature.
    /// </summary>
    delegate bool ImageFiltersCall(ref Bitmap b);

    /// <summary>
    /// Gives a 9x9 gray of 100 with a single white pixel at the centre (4,4).
    /// </summary>
    static Bitmap Noisy()
    {
        var b = Flat(9, 9, Color.FromArgb(100, 100, 100));
        b.SetPixel(4, 4, Color.White);
        return b;
    }

    [Fact]
    public void MotionBlursSmearInTheirDirection()
    {
        var b = Edge(10, 5, 5, Color.Black, Color.FromArgb(200, 200, 200));
        // Ghost is expected to smear toward the right only: (5,2), the first pixel at 200, falls
        // to 50, a quarter, while (4,2) on the black side stays 0.
        Assert.True(ImageFilters.Ghost(ref b, 3, 0));
        Assert.Equal((50, 50, 50), Rgb(b, 5, 2));
        Assert.Equal((0, 0, 0), Rgb(b, 4, 2));
        b = Edge(20, 5, 5, Color.Black, Color.FromArgb(200, 200, 200));
        // The radial blur is expected to halve (6,2) to 100 and leave (4,2) black.
        Assert.True(ImageFilters.RadialBlur(ref b, 5, 0, 2));
        Assert.Equal((100, 100, 100), Rgb(b, 6, 2));
        Assert.Equal((0, 0, 0), Rgb(b, 4, 2));
        b = Flat(21, 21, Color.Black);
        using (var g = Graphics.FromImage(b)) g.FillRectangle(Brushes.White, 0, 0, 21, 10);
        // Around (10,10) the spin blur is expected to mix the white top into (18,9), just above
        // the border, while (18,11) stays black.
        Assert.True(ImageFilters.SpinBlur(ref b, 10, 10, 10));
        Assert.InRange(Rgb(b, 18, 9).Item1, 1, 254);
        Assert.Equal((0, 0, 0), Rgb(b, 18, 11));

        // 32bpp is kept premultiplied by libgdiplus: colours at alpha 128 come back within a step or two
        var a = Edge(10, 5, 5, Color.FromArgb(128, 0, 0, 0), Color.FromArgb(128, 255, 255, 255));
        var a2 = (Bitmap)a.Clone();
        // The Argb ghost keeps alpha 128 and gives red about a quarter of 255, as the 24-bit ghost
        // does.
        Assert.True(ImageFilters.GhostArgb(ref a, 3, 0));
        Assert.Equal(128, a.GetPixel(5, 2).A);
        Assert.InRange(a.GetPixel(5, 2).R, 61, 65);
        Assert.Equal(0, a.GetPixel(4, 2).R);
        // The box blur is expected to give about two thirds of 255, since the 3x3 window at column
        // 5 holds one black column and two white ones.
        Assert.True(ImageFilters.BoxBlurArgb(ref a2, 1));
        Assert.Equal(128, a2.GetPixel(5, 2).A);
        Assert.InRange(a2.GetPixel(5, 2).R, 168, 172);
    }
}
