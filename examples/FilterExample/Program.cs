using System;
using System.Drawing;
using System.Drawing.Imaging;
using ImageProcessing;

// Loads the picture named by the first argument, makes it a 24-bit picture, swirls it
// and saves the result as PNG under the second argument.
class FilterExample
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: mono FilterExample.exe <picture> <result.png>");
            return 1;
        }
        Bitmap b;
        using (Bitmap loaded = new Bitmap(args[0]))
        {
            b = new Bitmap(loaded.Width, loaded.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(b))
                g.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
        }
        ImageFilters.Swirl(ref b, 60, Color.Black, Phase.Third);
        b.Save(args[1], ImageFormat.Png);
        return 0;
    }
}
