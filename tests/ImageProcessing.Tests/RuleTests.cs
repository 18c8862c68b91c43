/*
 * Asserts that ImageFilters methods turn down bad input by returning false and leave the picture's
 * pixels as they were. The first table feeds each filter a 32bpp ARGB picture, which these calls
 * refuse, and the ARGB-only variants get a 24bpp picture. The second table feeds a 24bpp picture
 * with one argument out of range.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using ImageProcessing;
using Xunit;
using static Pics;

public class RuleTests
{
    [Fact]
    public void WrongPixelFormatAnswersFalseAndLeavesThePicture()
    {
        // Each lambda wraps one filter with fixed, otherwise ordinary arguments, so the loop can
        // run them all over identical fresh pictures.
        var calls = new Func<Bitmap, bool>[]
        {
            b => ImageFilters.Invert(ref b), b => ImageFilters.Laplacian(ref b, true), b => ImageFilters.SobelEdge(ref b, false),
            b => ImageFilters.BlurRegion(ref b, 1, new Rectangle(0, 0, 2, 2)), b => ImageFilters.Smudge(ref b, 1, 50),
            b => ImageFilters.MedianFilter(ref b, 1), b => ImageFilters.MajorityFilter(ref b, 1), b => ImageFilters.MinRangeSmooth(ref b, 1),
            b => ImageFilters.SortedMedianFilter(ref b, 1), b => ImageFilters.ModeFilter(ref b, 1), b => ImageFilters.Smooth(ref b, 1),
            b => ImageFilters.RankFilter(ref b, 1, Severity.Middle), b => ImageFilters.LogBlur(ref b, 1, 0),
            b => ImageFilters.RadialBlur(ref b, 1, 0, 0), b => ImageFilters.SpinBlur(ref b, 1, 0, 0), b => ImageFilters.Ghost(ref b, 2, 0),
            b => ImageFilters.Bulge(ref b, 1, 0, 0, Color.Red), b => ImageFilters.Ripple(ref b, 1, 0, 0, Color.Red),
            b => ImageFilters.Whirl(ref b, 0, 0, 2), b => ImageFilters.Wave(ref b, Alignment.Both, 1, 1), b => ImageFilters.Magnify(ref b),
            b => ImageFilters.RotateAround(ref b, 1, 1, 30, Color.Red), b => ImageFilters.MirrorTile(ref b, Orientation.TopLeft),
            b => ImageFilters.OffsetCopy(ref b, 2, Stage.Both), b => ImageFilters.TileShuffle(ref b, 2),
            b => ImageFilters.DrawWaves(ref b, State.Level, 5, 5), b => ImageFilters.PaintStrokes(ref b, 2, 2, 1),
            b => ImageFilters.AddBorder(ref b, Color.Red, 255, new RgbTriple(1, 1, 1)),
            b => ImageFilters.AddRectBorders(ref b, Color.Red, 255, new Rectangle(0, 0, 1, 1)),
            b => ImageFilters.ApplyCurves(ref b, new float[] { 0, 255 }, new float[] { 0, 255 }, BitPosition.Bit0),
            b => ImageFilters.AutoLevel(ref b),
        };
        foreach (var call in calls)
        {
            // A fresh picture for each call keeps one filter's changes, if any, from hiding
            // another's.
            var b = Flat(4, 4, Color.FromArgb(10, 20, 30), PixelFormat.Format32bppArgb);
            Assert.False(call(b));
            // The lambda has its own copy of the reference, so a ref argument the filter
            // reassigned would change only that copy, and this check still reads the bitmap that
            // was passed in.
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), b.GetPixel(1, 1).ToArgb());
        }
        var a = Flat(4, 4, Color.Red);
        // The ARGB variants follow the opposite rule and refuse a 24bpp picture.
        Assert.False(ImageFilters.BoxBlurArgb(ref a, 1));
        Assert.False(ImageFilters.GhostArgb(ref a, 2, 0));
    }

    [Fact]
    public void OutOfRangeArgumentsAnswerFalse()
    {
        // Smudge, RadialRipple, DrawWaves, Blinds and ApplyCurveLayer appear more than once so
        // that different arguments of each are tried out of range. ApplyCurveLayer must refuse
        // point arrays of unequal length, a single point, and BitPosition.Bit3.
        var calls = new Func<Bitmap, bool>[]
        {
            b => ImageFilters.Brightness(ref b, 2.1), b => ImageFilters.Contrast(ref b, -1.1), b => ImageFilters.HueShift(ref b, 360),
            b => ImageFilters.BoxBlur(ref b, 11), b => ImageFilters.BlurRegion(ref b, 31, new Rectangle(0, 0, 2, 2)),
            b => ImageFilters.Smudge(ref b, 16, 50), b => ImageFilters.Smudge(ref b, 1, -1), b => ImageFilters.MedianFilter(ref b, 6),
            b => ImageFilters.MinRangeSmooth(ref b, 0), b => ImageFilters.SortedMedianFilter(ref b, 11), b => ImageFilters.ModeFilter(ref b, 0),
            b => ImageFilters.Smooth(ref b, 11), b => ImageFilters.RankFilter(ref b, 0, Severity.Maximum), b => ImageFilters.LogBlur(ref b, 1, 21),
            b => ImageFilters.Ghost(ref b, 1, 0), b => ImageFilters.Bulge(ref b, -1, 0, 0, Color.Red), b => ImageFilters.Pinch(ref b, -1, 0, 0, Color.Red),
            b => ImageFilters.Polar(ref b, true, 40, 11, Color.Red), b => ImageFilters.RadialRipple(ref b, 1, 17, 5, 0, 0),
            b => ImageFilters.RadialRipple(ref b, 1, 2, -1, 0, 0), b => ImageFilters.OffsetCopy(ref b, 101, Stage.Horizontal),
            b => ImageFilters.Displace(ref b, 1, 0, 0), b => ImageFilters.Vortex(ref b, 101, 0, 0), b => ImageFilters.TileShuffle(ref b, 31),
            b => ImageFilters.Trail(ref b, 1, 1, 1), b => ImageFilters.Echo(ref b, 0.5f, 0, 5, 1), b => ImageFilters.Skew(ref b, 0, Polarity.Vertical, Color.Red),
            b => ImageFilters.DrawWaves(ref b, State.Sin_1, 4, 10), b => ImageFilters.DrawWaves(ref b, State.Sin_1, 10, 61),
            b => ImageFilters.Blinds(ref b, State.Sin_2, 21, 10), b => ImageFilters.Blinds(ref b, State.Sin_2, 10, 4),
            b => ImageFilters.ApplyCurveLayer(ref b, new float[] { 0, 255 }, new float[] { 0 }, BitPosition.Bit0),
            b => ImageFilters.ApplyCurveLayer(ref b, new float[] { 0 }, new float[] { 0 }, BitPosition.Bit0),
            b => ImageFilters.ApplyCurveLayer(ref b, new float[] { 0, 255 }, new float[] { 0, 255 }, BitPosition.Bit3),
        };
        foreach (var call in calls)
        {
            // Unlike the first table, the picture here is 24bpp, the format the colour tests in
            // PixelTests pass with, so the argument is what each case varies.
            var b = Flat(4, 4, Color.FromArgb(10, 20, 30));
            Assert.False(call(b));
            // Comparing through Rgb ignores alpha, which a 24bpp picture doesn't carry anyway.
            Assert.Equal((10, 20, 30), Rgb(b, 1, 1));
        }
    }
}
