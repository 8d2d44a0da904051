// Stand-in for the maker's Rendario.Imaging library: copying and pasting parts of raw images.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Imaging;

/// <summary>Operations on raw images.</summary>
public static class ImageUtilities
{
    /// <summary>A copy of the part of the image inside the rectangle.</summary>
    public static RawImage CopySubImage(RawImage image, Rectangle rectangle)
    {
        var part = new RawImage(rectangle.Width, rectangle.Height, image.Descriptor.BitsPerPixel);
        for (int y = 0; y < rectangle.Height; y++)
        {
            System.Array.Copy(image.Pixels, ((rectangle.Y + y) * image.Descriptor.Width) + rectangle.X, part.Pixels, y * rectangle.Width, rectangle.Width);
        }

        return part;
    }

    /// <summary>Pastes source into image with its top left corner at location; what falls outside is left out.</summary>
    public static void PasteImage(RawImage image, Point location, RawImage source)
    {
        var area = Rectangle.Intersect(new Rectangle(Point.Empty, image.Size), new Rectangle(location, source.Size));
        for (int y = area.Top; y < area.Bottom; y++)
        {
            System.Array.Copy(source.Pixels, ((y - location.Y) * source.Descriptor.Width) + area.X - location.X, image.Pixels, (y * image.Descriptor.Width) + area.X, area.Width);
        }
    }

    /// <summary>A raw image of an 8-bit indexed or 16-bit greyscale bitmap; other formats are read as 8-bit grey.</summary>
    public static RawImage Bitmap2RawImage(Bitmap bitmap)
    {
        int bits = bitmap.PixelFormat == PixelFormat.Format16bppGrayScale ? 16 : 8;
        var format = bitmap.PixelFormat is PixelFormat.Format8bppIndexed or PixelFormat.Format16bppGrayScale ? bitmap.PixelFormat : PixelFormat.Format32bppArgb;
        var image = new RawImage(bitmap.Width, bitmap.Height, bits);
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, format);
        var row = new byte[data.Stride];
        var palette = format == PixelFormat.Format8bppIndexed ? bitmap.Palette.Entries : null;
        for (int y = 0; y < bitmap.Height; y++)
        {
            Marshal.Copy(data.Scan0 + (y * data.Stride), row, 0, row.Length);
            for (int x = 0; x < bitmap.Width; x++)
            {
                image[x, y] = format switch
                {
                    PixelFormat.Format8bppIndexed => palette.Length > row[x] ? palette[row[x]].R : row[x],
                    PixelFormat.Format16bppGrayScale => (ushort)(row[2 * x] | (row[(2 * x) + 1] << 8)),
                    _ => (ushort)((row[4 * x] + row[(4 * x) + 1] + row[(4 * x) + 2]) / 3),
                };
            }
        }

        bitmap.UnlockBits(data);
        return image;
    }
}
