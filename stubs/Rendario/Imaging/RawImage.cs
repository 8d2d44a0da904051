// Stand-in for the maker's Rendario.Imaging library: an 8- or 16-bit greyscale image in memory.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Imaging;

/// <summary>Size and depth of a raw image.</summary>
public class RawImageDescriptor
{
    /// <summary>Width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>8 or 16.</summary>
    public int BitsPerPixel { get; set; }
}

/// <summary>
/// A greyscale image of 8 or 16 bits a pixel; pixels are kept row by row as ushort whatever the depth.
/// </summary>
public class RawImage
{
    /// <summary>Access of a clone.</summary>
    public enum Access
    {
        /// <summary>Pixels can't be written.</summary>
        ReadOnly,

        /// <summary>Pixels can be written.</summary>
        ReadWrite
    }

    /// <summary>Creates a black image.</summary>
    public RawImage(int width, int height, int bitsPerPixel)
    {
        this.Descriptor = new RawImageDescriptor { Width = width, Height = height, BitsPerPixel = bitsPerPixel };
        this.Pixels = new ushort[width * height];
    }

    /// <summary>Size and depth.</summary>
    public RawImageDescriptor Descriptor { get; }

    /// <summary>Width and height.</summary>
    public Size Size => new Size(this.Descriptor.Width, this.Descriptor.Height);

    /// <summary>Pixels, row by row.</summary>
    public ushort[] Pixels { get; }

    /// <summary>Whether the pixels can't be written through the indexer.</summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>Largest value of a pixel.</summary>
    public int MaxValue => this.Descriptor.BitsPerPixel == 8 ? byte.MaxValue : ushort.MaxValue;

    /// <summary>Pixel at x, y.</summary>
    public ushort this[int x, int y]
    {
        get => this.Pixels[(y * this.Descriptor.Width) + x];
        set
        {
            if (this.IsReadOnly)
            {
                throw new InvalidOperationException("The image is read-only.");
            }

            this.Pixels[(y * this.Descriptor.Width) + x] = value;
        }
    }

    /// <summary>A copy with the given access.</summary>
    public RawImage Clone(Access access)
    {
        var clone = new RawImage(this.Descriptor.Width, this.Descriptor.Height, this.Descriptor.BitsPerPixel);
        Array.Copy(this.Pixels, clone.Pixels, this.Pixels.Length);
        clone.IsReadOnly = access == Access.ReadOnly;
        return clone;
    }

    /// <summary>
    /// The image as a bitmap: 8-bit as Format8bppIndexed with a grey palette, 16-bit as Format16bppGrayScale
    /// (which libgdiplus can't make: 16-bit bitmaps need Windows).
    /// </summary>
    public Bitmap ToBitmap()
    {
        int width = this.Descriptor.Width, height = this.Descriptor.Height;
        bool eightBit = this.Descriptor.BitsPerPixel == 8;
        var bitmap = new Bitmap(width, height, eightBit ? PixelFormat.Format8bppIndexed : PixelFormat.Format16bppGrayScale);
        if (eightBit)
        {
            var palette = bitmap.Palette;
            for (int i = 0; i < 256; i++)
            {
                palette.Entries[i] = Color.FromArgb(i, i, i);
            }

            bitmap.Palette = palette;
        }

        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        var row = new byte[data.Stride];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                ushort value = this[x, y];
                if (eightBit)
                {
                    row[x] = (byte)value;
                }
                else
                {
                    row[2 * x] = (byte)value;
                    row[(2 * x) + 1] = (byte)(value >> 8);
                }
            }

            Marshal.Copy(row, 0, data.Scan0 + (y * data.Stride), row.Length);
        }

        bitmap.UnlockBits(data);
        return bitmap;
    }
}
