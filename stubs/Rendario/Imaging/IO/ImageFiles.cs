// Stand-in for the maker's Rendario.Imaging.IO library: raw images to and from files.
// TIFF goes through BitMiracle.LibTiff.NET (libgdiplus can't write TIFF); other formats through System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Imaging.IO;

/// <summary>Saves raw images.</summary>
public static class ImageFileWriter
{
    /// <summary>Saves the image in the format of the path's extension: TIFF at its depth, PNG, BMP or JPEG at 8 bits.</summary>
    public static void Save(string path, RawImage image)
    {
        if (ImageFileReader.IsTiff(path))
        {
            using var tiff = Tiff.Open(path, "w") ?? throw new IOException("Cannot write " + path);
            WriteTiffPage(tiff, image);
            return;
        }

        var eightBit = image;
        if (image.Descriptor.BitsPerPixel != 8)
        {
            eightBit = new RawImage(image.Descriptor.Width, image.Descriptor.Height, 8);
            for (int i = 0; i < image.Pixels.Length; i++)
            {
                eightBit.Pixels[i] = (ushort)(image.Pixels[i] >> 8);
            }
        }

        var format = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => ImageFormat.Png,
            ".bmp" => ImageFormat.Bmp,
            ".jpg" or ".jpeg" => ImageFormat.Jpeg,
            _ => throw new NotSupportedException("Image format not supported: " + Path.GetExtension(path)),
        };
        using Bitmap bitmap = eightBit.ToBitmap();
        bitmap.Save(path, format);
    }

    /// <summary>Writes the image as the current page of the TIFF, in strips of rows.</summary>
    public static void WriteTiffPage(Tiff tiff, RawImage image)
    {
        StartTiffPage(tiff, image.Descriptor.Width, image.Descriptor.Height, image.Descriptor.BitsPerPixel);
        WriteTiffRows(tiff, image, 0);
        tiff.WriteDirectory();
    }

    /// <summary>Sets the tags of a greyscale page of that size and depth, in strips of rows.</summary>
    public static void StartTiffPage(Tiff tiff, int width, int height, int bits)
    {
        tiff.SetField(TiffTag.IMAGEWIDTH, width);
        tiff.SetField(TiffTag.IMAGELENGTH, height);
        tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tiff.SetField(TiffTag.ROWSPERSTRIP, Math.Max(1, 65536 / Math.Max(1, width * bits / 8)));
    }

    /// <summary>Writes the rows of the image as the page's rows from top on.</summary>
    public static void WriteTiffRows(Tiff tiff, RawImage image, int top)
    {
        int width = image.Descriptor.Width, bits = image.Descriptor.BitsPerPixel;
        var row = new byte[width * bits / 8];
        for (int y = 0; y < image.Descriptor.Height; y++)
        {
            if (bits == 8)
            {
                for (int x = 0; x < width; x++)
                {
                    row[x] = (byte)image.Pixels[(y * width) + x];
                }
            }
            else
            {
                Buffer.BlockCopy(image.Pixels, y * width * 2, row, 0, row.Length);
            }

            tiff.WriteScanline(row, top + y);
        }
    }
}

/// <summary>Loads raw images.</summary>
public static class ImageFileReader
{
    /// <summary>Whether the path names a TIFF file.</summary>
    public static bool IsTiff(string path) => Path.GetExtension(path).ToLowerInvariant() is ".tif" or ".tiff";

    /// <summary>Loads an 8- or 16-bit greyscale TIFF (first page), or any image System.Drawing reads, as 8-bit grey.</summary>
    public static RawImage Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Image file not found: " + path, path);
        }

        if (!IsTiff(path))
        {
            using var bitmap = new Bitmap(path);
            return ImageUtilities.Bitmap2RawImage(bitmap);
        }

        using var tiff = Tiff.Open(path, "r") ?? throw new InvalidDataException("Not a TIFF file: " + path);
        return ReadTiffPage(tiff);
    }

    /// <summary>Reads the current page of a greyscale TIFF.</summary>
    public static RawImage ReadTiffPage(Tiff tiff)
    {
        int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        int bits = tiff.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 8;
        if ((tiff.GetField(TiffTag.SAMPLESPERPIXEL)?[0].ToInt() ?? 1) != 1 || bits is not (8 or 16))
        {
            throw new InvalidDataException("Only 8- and 16-bit greyscale TIFF images are read.");
        }

        var image = new RawImage(width, height, bits);
        var row = new byte[tiff.ScanlineSize()];
        for (int y = 0; y < height; y++)
        {
            tiff.ReadScanline(row, y);
            if (bits == 8)
            {
                for (int x = 0; x < width; x++)
                {
                    image.Pixels[(y * width) + x] = row[x];
                }
            }
            else
            {
                Buffer.BlockCopy(row, 0, image.Pixels, y * width * 2, width * 2);
            }
        }

        return image;
    }
}
