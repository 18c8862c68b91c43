/*
 * Builds solid and two-colour GDI+ bitmaps as fixed test inputs, and reads a pixel back as an (R,
 * G, B) tuple so expected colours compare as plain values.
 */
using System.Drawing;
using System.Drawing.Imaging;

// Small pictures made in code for the tests.
static class Pics
{
    public static Bitmap Flat(int w, int h, Color c, PixelFormat f = PixelFormat.Format24bppRgb)
    {
        var b = new Bitmap(w, h, f);
        using (var g = Graphics.FromImage(b))
            g.Clear(c);
        return b;
    }

    // 'left' for x < edge, 'right' from there on
    public static Bitmap Edge(int w, int h, int edge, Color left, Color right)
    {
        // An opaque right colour gives a 24bpp picture, while a translucent one needs 32bpp ARGB
        // to keep its alpha.
        var b = Flat(w, h, right, right.A == 255 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(b))
        using (var br = new SolidBrush(left))
        {
            // SourceCopy makes a translucent left colour replace the pixels instead of blending
            // over the right colour.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.FillRectangle(br, 0, 0, edge, h);
        }
        return b;
    }

    public static (int, int, int) Rgb(Bitmap b, int x, int y)
    {
        Color c = b.GetPixel(x, y);
        return (c.R, c.G, c.B);
    }
}
