/*
 * Declares the enums and small structs the namespace shares, plus a timer based on the Windows
 * performance counter. ColorChannel is the one shown here in use: its values are the byte
 * positions of each channel inside a pixel, used by the buffer indexers.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using ImageProcessing;
using Properties;


namespace ImageProcessing
{
  public enum BitPosition
  {
    Bit0,
    Bit1,
    Bit2,
    Bit3,
    Bit4,
    Bit5,
    Bit6,
    Bit7,
  }

  public struct PixelRegion
  {
    public int X;
    public int Y;
    public int Width;
    public int Height;
  }

  public enum Orientation
  {
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
  }

  public enum Level
  {
    Lowest,
    Low,
    Normal,
    High,
    Higher,
    Highest
  }

  public enum Mode
  {
    Default,
    Fast,
    Quality,
    Custom
  }

  public enum State
  {
    Level,
    Level_2,
    Sin_1,
    Sin_2
  }

  public enum Phase
  {
    First,
    Second,
    Third,
    Fourth,
    Fifth,
    Sixth,
  }

  public enum Polarity
  {
    Horizontal,
    Vertical
  }

  public enum Alignment
  {
    Horizontal,
    Vertical,
    Both
  }

  public enum Visibility
  {
    Hidden,
    Visible
  }

  public enum Quality
  {
    RGB,
    OnlyRed,
    OnlyGreen,
    OnlyBlue
  }

  public struct Point2D
  {
    public int X;
    public int Y;
  }

  public enum Severity
  {
    Maximum,
    Middle,
    Minimum
  }

  public enum Stage
  {
    Horizontal,
    Vertical,
    Both
  }

  /// <summary>
  /// The order Blue = 0, Green = 1, Red = 2, Alpha = 3 is the in-memory byte order of a pixel.
  /// Reordering it changes which byte every channel indexer reaches.
  /// </summary>
  public enum ColorChannel
  {
    Blue,
    Green,
    Red,
    Alpha
  }

  public static class PerfTimer
  {
    private static double startSeconds;
    public static double ElapsedMilliseconds;

    /// <summary>
    /// These are imported from kernel32, so the timer only runs on Windows.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern short QueryPerformanceCounter(ref long value);
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern short QueryPerformanceFrequency(ref long value);

    /// <summary>
    /// Divides the counter by the frequency to get seconds, subtracts startSeconds, and stores the
    /// difference in milliseconds. Example: counter 30,000,000 at a frequency of 10,000,000 is 3 s;
    /// with startSeconds 2.5 the result is 500 ms.
    /// </summary>
    public static void MeasureElapsed()
    {
      long counter = 0;
      long frequency = 0;
      QueryPerformanceCounter(ref counter);
      QueryPerformanceFrequency(ref frequency);
      double seconds = (double)counter / frequency;
      ElapsedMilliseconds = (seconds - PerfTimer.startSeconds) * 1000d;
    }
  }
}
