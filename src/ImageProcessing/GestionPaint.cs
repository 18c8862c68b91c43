/*
 * Lets code edit the pixels of a GDI+ Bitmap through a managed byte array instead of through
 * pointers. Each buffer class locks the whole bitmap in one fixed pixel format, copies the locked
 * rows into an array, and maps (x, y) to a byte offset with the row stride. Edits change only the
 * array. Dispose(true) copies the array back to the locked memory and then unlocks the bitmap, so
 * callers must dispose the buffer for their changes to reach the bitmap. The RGB and ARGB buffers
 * also work as a cursor: SetPixelOffsets selects one pixel, and the Red, Green, Blue and Alpha
 * properties then read and write that pixel.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using ImageProcessing;
using Properties;

namespace ImageProcessing
{
  /// <summary>
  /// Uses 3 bytes per pixel, stored Blue, Green, Red, which matches ColorChannel values 0 to 2.
  /// </summary>
  public class RgbBitmapBuffer : IDisposable
  {
    /// <summary>
    /// Set after the first Dispose, so the write-back and UnlockBits run at most once.
    /// </summary>
    private bool disposed;
    private Bitmap bitmap;
    private int width;
    private int height;
    private BitmapData bitmapData;
    private IntPtr scan0;
    /// <summary>
    /// Bytes per row, which can be larger than width * 3 because rows may be padded; every offset
    /// is based on it, not on width.
    /// </summary>
    private int stride;
    /// <summary>
    /// Equals stride * height, padding included, and is the size of both copies.
    /// </summary>
    private int byteCount;
    private byte[] bytes;
    private int redOffset;
    private int greenOffset;
    private int blueOffset;

    /// <summary>
    /// The bitmap stays locked from the end of this constructor until Dispose(true).
    /// </summary>
    public RgbBitmapBuffer(Bitmap bitmap)
    {
      this.bitmap = bitmap;
      this.width = bitmap.Width;
      this.height = bitmap.Height;

      Rectangle rect = new Rectangle(0, 0, this.width, this.height);
      this.bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
      this.scan0 = this.bitmapData.Scan0;
      // Stride can be negative for bottom-up layouts, so its absolute value is used as the row
      // length in bytes.
      this.stride = Math.Abs(this.bitmapData.Stride);
      // Example: stride 16 and height 10 give a 160-byte array.
      this.byteCount = this.stride * this.height;

      this.bytes = new byte[this.byteCount];

      // Copies the whole locked block once; the accessors below read and write only this copy.
      System.Runtime.InteropServices.Marshal.Copy(this.scan0, this.bytes, 0, this.byteCount);
    }

    /// <summary>
    /// The offset is stride * y + x * 3 + channel. Example: with stride 16, pixel (2, 1) and Red
    /// (2), the offset is 16 + 6 + 2 = 24. Only offsets outside the array throw.
    /// </summary>
    public byte this[int x, int y, ColorChannel channel]
    {
      get
      {
        return this.bytes[this.stride * y + x * 3 + (int)channel];
      }
      set
      {
        this.bytes[this.stride * y + x * 3 + (int)channel] = value;
      }
    }
    /// <summary>
    /// Raw array access for offsets computed by GetRedOffset or by the caller.
    /// </summary>
    public byte this[int index]
    {
      get
      {
        return this.bytes[index];
      }
      set
      {
        this.bytes[index] = value;
      }
    }
    /// <summary>
    /// Gives the red byte's offset, stride * y + x * 3 + 2, for use with this[int].
    /// </summary>
    public int GetRedOffset(int x, int y)
    {
      return this.stride * y + x * 3 + 2;
    }
    /// <summary>
    /// Must be called before Red, Green or Blue are used. Until the first call, all three offsets
    /// are 0 and point at byte 0.
    /// </summary>
    public void SetPixelOffsets(int x, int y)
    {
      this.blueOffset = this.stride * y + x * 3;
      this.greenOffset = this.blueOffset + 1;
      this.redOffset = this.greenOffset + 1;
    }

    public byte Red
    {
      get
      {
        return this.bytes[this.redOffset];
      }
      set
      {
        this.bytes[this.redOffset] = value;
      }
    }
    public byte Green
    {
      get
      {
        return this.bytes[this.greenOffset];
      }
      set
      {
        this.bytes[this.greenOffset] = value;
      }
    }
    public byte Blue
    {
      get
      {
        return this.bytes[this.blueOffset];
      }
      set
      {
        this.bytes[this.blueOffset] = value;
      }
    }

    public int ByteCount { get { return this.byteCount; } }

    /// <summary>
    /// The array is written back and the bitmap unlocked only when disposing is true. The copy must
    /// come before UnlockBits, because scan0 points to the locked memory. When called from the
    /// finalizer, nothing is copied and edits are not applied.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          System.Runtime.InteropServices.Marshal.Copy(this.bytes, 0, this.scan0, this.byteCount);
          this.bitmap.UnlockBits(this.bitmapData);
        }
        this.disposed = true;
      }
    }
    public void Dispose()
    {
      this.Dispose(true);
      // Cleanup is already done, so the finalizer does not need to run.
      GC.SuppressFinalize(this);
    }

    ~RgbBitmapBuffer()
    {
      this.Dispose(false);
    }
  }

  /// <summary>
  /// Uses one byte per pixel. The byte holds a palette index, not a color.
  /// </summary>
  public class Indexed8BitmapBuffer : IDisposable
  {
    private bool disposed;
    private Bitmap bitmap;
    private int width;
    private int height;
    private BitmapData bitmapData;
    private IntPtr scan0;
    private int stride;
    private int byteCount;
    private byte[] bytes;

    public Indexed8BitmapBuffer(Bitmap bitmap)
    {
      this.bitmap = bitmap;
      this.width = bitmap.Width;
      this.height = bitmap.Height;

      Rectangle rect = new Rectangle(0, 0, this.width, this.height);
      this.bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);
      this.scan0 = this.bitmapData.Scan0;
      this.stride = Math.Abs(this.bitmapData.Stride);
      this.byteCount = this.stride * this.height;

      this.bytes = new byte[this.byteCount];

      System.Runtime.InteropServices.Marshal.Copy(this.scan0, this.bytes, 0, this.byteCount);
    }

    /// <summary>
    /// The offset is stride * y + x. Example: stride 12 and pixel (5, 2) give offset 29.
    /// </summary>
    public byte this[int x, int y]
    {
      get
      {
        return this.bytes[this.stride * y + x];
      }
      set
      {
        this.bytes[this.stride * y + x] = value;
      }
    }
    public byte this[int index]
    {
      get
      {
        return this.bytes[index];
      }
      set
      {
        this.bytes[index] = value;
      }
    }
    /// <summary>
    /// Returns the same offset as the two-argument indexer, for use with this[int].
    /// </summary>
    public int GetIndex(int x, int y)
    {
      return this.stride * y + x;
    }

    public int ByteCount { get { return this.byteCount; } }

    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          System.Runtime.InteropServices.Marshal.Copy(this.bytes, 0, this.scan0, this.byteCount);
          this.bitmap.UnlockBits(this.bitmapData);
        }
        this.disposed = true;
      }
    }
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~Indexed8BitmapBuffer()
    {
      this.Dispose(false);
    }
  }

  /// <summary>
  /// Packs eight pixels into each byte, with the leftmost pixel in the most significant bit.
  /// </summary>
  public class MonoBitmapBuffer : IDisposable
  {
    private bool disposed;
    private Bitmap bitmap;
    private int width;
    private int height;
    private BitmapData bitmapData;
    private IntPtr scan0;
    private int stride;
    private int byteCount;
    private byte[] bytes;
    /// <summary>
    /// A scratch copy of the byte the indexer last touched. It is shared across calls on the same
    /// instance.
    /// </summary>
    private byte currentByte;

    public MonoBitmapBuffer(Bitmap bitmap)
    {
      this.bitmap = bitmap;
      this.width = bitmap.Width;
      this.height = bitmap.Height;

      Rectangle rect = new Rectangle(0, 0, this.width, this.height);
      this.bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
      this.scan0 = this.bitmapData.Scan0;
      this.stride = Math.Abs(this.bitmapData.Stride);
      this.byteCount = this.stride * this.height;

      this.bytes = new byte[this.byteCount];

      System.Runtime.InteropServices.Marshal.Copy(this.scan0, this.bytes, 0, this.byteCount);
    }

    /// <summary>
    /// Byte x / 8 of the row holds pixel x at bit 7 - x % 8. Example: x = 10 gives byte 1 and bit
    /// 5, which is mask 0x20.
    /// </summary>
    public bool this[int x, int y]
    {
      get
      {
        this.currentByte = this.bytes[this.stride * y + x / 8];
        return ((this.currentByte >> (7 - x % 8)) & 1) == 1;
      }
      set
      {
        this.currentByte = this.bytes[this.stride * y + x / 8];
        // Setting a pixel ORs the mask in, and clearing it ANDs the mask's complement, so the
        // other seven pixels in the byte stay unchanged.
        if (value) this.bytes[this.stride * y + x / 8] = (byte)(this.currentByte | (1 << (7 - x % 8)));
        else this.bytes[this.stride * y + x / 8] = (byte)(this.currentByte & ~(1 << (7 - x % 8)));
      }
    }

    public int ByteCount { get { return this.byteCount; } }

    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          System.Runtime.InteropServices.Marshal.Copy(this.bytes, 0, this.scan0, this.byteCount);
          this.bitmap.UnlockBits(this.bitmapData);
        }
        this.disposed = true;
      }
    }
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~MonoBitmapBuffer()
    {
      this.Dispose(false);
    }
  }

  /// <summary>
  /// Uses 4 bytes per pixel, stored Blue, Green, Red, Alpha, so rows have no padding between
  /// pixels.
  /// </summary>
  public class Argb32BitmapBuffer : IDisposable
  {
    private bool disposed;
    private Bitmap bitmap;
    private int width;
    private int height;
    private BitmapData bitmapData;
    private IntPtr scan0;
    private int stride;
    private int byteCount;
    private byte[] bytes;
    private int redOffset;
    private int greenOffset;
    private int blueOffset;
    private int alphaOffset;

    public Argb32BitmapBuffer(Bitmap bitmap)
    {
      this.bitmap = bitmap;
      this.width = bitmap.Width;
      this.height = bitmap.Height;

      Rectangle rect = new Rectangle(0, 0, this.width, this.height);
      this.bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
      this.scan0 = this.bitmapData.Scan0;
      this.stride = Math.Abs(this.bitmapData.Stride);
      this.byteCount = this.stride * this.height;

      this.bytes = new byte[this.byteCount];

      System.Runtime.InteropServices.Marshal.Copy(this.scan0, this.bytes, 0, this.byteCount);
    }

    /// <summary>
    /// Same as the RGB indexer but with x * 4, so ColorChannel.Alpha (3) is also reachable here.
    /// </summary>
    public byte this[int x, int y, ColorChannel channel]
    {
      get
      {
        return this.bytes[this.stride * y + x * 4 + (int)channel];
      }
      set
      {
        this.bytes[this.stride * y + x * 4 + (int)channel] = value;
      }
    }
    public byte this[int index]
    {
      get
      {
        return this.bytes[index];
      }
      set
      {
        this.bytes[index] = value;
      }
    }
    public int GetRedOffset(int x, int y)
    {
      return this.stride * y + x * 4 + 2;
    }
    /// <summary>
    /// Example: stride 40 and pixel (3, 2) give blue 92, green 93, red 94 and alpha 95.
    /// </summary>
    public void SetPixelOffsets(int x, int y)
    {
      this.blueOffset = this.stride * y + x * 4;
      this.greenOffset = this.blueOffset + 1;
      this.redOffset = this.greenOffset + 1;
      this.alphaOffset = this.redOffset + 1;
    }

    public byte Red
    {
      get
      {
        return this.bytes[this.redOffset];
      }
      set
      {
        this.bytes[this.redOffset] = value;
      }
    }
    public byte Green
    {
      get
      {
        return this.bytes[this.greenOffset];
      }
      set
      {
        this.bytes[this.greenOffset] = value;
      }
    }
    public byte Blue
    {
      get
      {
        return this.bytes[this.blueOffset];
      }
      set
      {
        this.bytes[this.blueOffset] = value;
      }
    }
    public byte Alpha
    {
      get
      {
        return this.bytes[this.alphaOffset];
      }
      set
      {
        this.bytes[this.alphaOffset] = value;
      }
    }

    public int ByteCount { get { return this.byteCount; } }

    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        if (disposing)
        {
          System.Runtime.InteropServices.Marshal.Copy(this.bytes, 0, this.scan0, this.byteCount);
          this.bitmap.UnlockBits(this.bitmapData);
        }
        this.disposed = true;
      }
    }
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~Argb32BitmapBuffer()
    {
      this.Dispose(false);
    }
  }

  /// <summary>
  /// The fields are int rather than byte, so values outside 0 to 255 fit without wrapping.
  /// </summary>
  public struct RgbTriple
  {
    public int Red;
    public int Green;
    public int Blue;

    public RgbTriple(int red, int green, int blue)
    {
      this.Red = red;
      this.Green = green;
      this.Blue = blue;
    }
  }
}
