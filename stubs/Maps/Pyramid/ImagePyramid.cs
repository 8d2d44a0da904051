// Stand-in for the maker's Maps.Common.Pyramid library: a tiled image pyramid on disk.
using System;
using System.Drawing;
using System.IO;
using System.Xml.Linq;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Types;

namespace Maps.Common.Pyramid;

/// <summary>
/// Tiles of an image at halving resolutions under a folder, level/row_column.tif (level 0 at full size, the last
/// level one tile), written as the rows of the image come, with a definition file.
/// </summary>
public class ImagePyramid
{
    /// <summary>Width and height of a tile.</summary>
    public const int TileSize = 256;

    private readonly string folder;
    private readonly bool zeroIsTransparent;
    private readonly RawImage[] strips;
    private readonly int[] rowsReceived;

    /// <summary>An empty pyramid of an image of that size and depth under the folder.</summary>
    public ImagePyramid(string folder, int width, int height, int bitsPerPixel, bool zeroIsTransparent)
    {
        this.folder = folder;
        this.Width = width;
        this.Height = height;
        this.BitsPerPixel = bitsPerPixel;
        this.zeroIsTransparent = zeroIsTransparent;
        int levels = 1;
        while (Math.Max(width, height) > TileSize << (levels - 1))
        {
            levels++;
        }

        this.strips = new RawImage[levels];
        this.rowsReceived = new int[levels];
    }

    /// <summary>Width of the image.</summary>
    public int Width { get; }

    /// <summary>Height of the image.</summary>
    public int Height { get; }

    /// <summary>8 or 16.</summary>
    public int BitsPerPixel { get; }

    /// <summary>Size of a pixel.</summary>
    public SizeLength PixelSize { get; set; }

    /// <summary>Size of the whole image.</summary>
    public SizeLength PhysicalSize { get; set; }

    /// <summary>Adds the next whole rows of the image, writing each row of tiles of each level once complete.</summary>
    public void AddRows(RawImage rows) => this.AddRows(0, rows);

    /// <summary>A part of the image, from the level 0 tiles.</summary>
    public RawImage GetImageData(int x, int y, int width, int height)
    {
        var image = new RawImage(width, height, this.BitsPerPixel);
        for (int row = y / TileSize; row * TileSize < y + height; row++)
        {
            for (int column = x / TileSize; column * TileSize < x + width; column++)
            {
                ImageUtilities.PasteImage(image, new Point((column * TileSize) - x, (row * TileSize) - y), ImageFileReader.Load(this.TilePath(0, row, column)));
            }
        }

        return image;
    }

    /// <summary>Writes the definition file, pyramid.xml, into the folder path.</summary>
    public void WriteDefinitionFiles(string path)
    {
        static XElement Size(string name, SizeLength size) =>
            new XElement(name, new XAttribute("Width", size.Width), new XAttribute("Height", size.Height), new XAttribute("Unit", size.Unit));

        new XElement(
            "ImagePyramid",
            new XAttribute("TileSize", TileSize),
            new XAttribute("Width", this.Width),
            new XAttribute("Height", this.Height),
            new XAttribute("Levels", this.strips.Length),
            new XAttribute("BitsPerPixel", this.BitsPerPixel),
            new XAttribute("ZeroIsTransparent", this.zeroIsTransparent),
            Size("PixelSize", this.PixelSize),
            Size("PhysicalSize", this.PhysicalSize)).Save(Path.Combine(path, "pyramid.xml"));
    }

    private string TilePath(int level, int row, int column) => Path.Combine(this.folder, level.ToString(), $"{row}_{column}.tif");

    private void AddRows(int level, RawImage rows)
    {
        int width = rows.Descriptor.Width, height = (this.Height + (1 << level) - 1) >> level;
        var strip = this.strips[level] ??= new RawImage(width, TileSize, this.BitsPerPixel);
        for (int y = 0; y < rows.Descriptor.Height; y++)
        {
            int stripRow = this.rowsReceived[level]++ % TileSize;
            Array.Copy(rows.Pixels, y * width, strip.Pixels, stripRow * width, width);
            if (stripRow == TileSize - 1 || this.rowsReceived[level] == height)
            {
                this.WriteStrip(level, strip, stripRow + 1);
            }
        }
    }

    private void WriteStrip(int level, RawImage strip, int rows)
    {
        int width = strip.Descriptor.Width, tileRow = (this.rowsReceived[level] - 1) / TileSize;
        Directory.CreateDirectory(Path.Combine(this.folder, level.ToString()));
        for (int column = 0; column * TileSize < width; column++)
        {
            var tile = ImageUtilities.CopySubImage(strip, new Rectangle(column * TileSize, 0, Math.Min(TileSize, width - (column * TileSize)), rows));
            ImageFileWriter.Save(this.TilePath(level, tileRow, column), tile);
        }

        if (level + 1 < this.strips.Length)
        {
            var half = new RawImage((width + 1) / 2, (rows + 1) / 2, this.BitsPerPixel);
            for (int y = 0; y < half.Descriptor.Height; y++)
            {
                for (int x = 0; x < half.Descriptor.Width; x++)
                {
                    int x1 = Math.Min((2 * x) + 1, width - 1), y1 = Math.Min((2 * y) + 1, rows - 1);
                    half[x, y] = (ushort)((strip[2 * x, 2 * y] + strip[x1, 2 * y] + strip[2 * x, y1] + strip[x1, y1]) / 4);
                }
            }

            this.AddRows(level + 1, half);
        }
    }
}
