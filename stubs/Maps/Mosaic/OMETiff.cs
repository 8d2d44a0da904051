// Stand-in for the maker's Maps.Common.Mosaic.OMEMetadata library: a multi-page OME-TIFF (Windows only: WPF).
using System;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Maps.Common.Mosaic.OMEMetadata;

/// <summary>An OME-TIFF with one page a channel and the OME-XML metadata.</summary>
public class OMETiff
{
    private readonly RawImage[] images;
    private readonly Color[] colors;
    private double pixelWidth;
    private double pixelHeight;
    private string pixelWidthUnit;
    private string pixelHeightUnit;

    /// <summary>For that many channels.</summary>
    public OMETiff(int numberOfChannels)
    {
        this.images = new RawImage[numberOfChannels];
        this.colors = new Color[numberOfChannels];
    }

    /// <summary>Sets the image (Gray8 or Gray16, other formats as Gray8) and the colour of a channel.</summary>
    public void SetChannel(int channel, Color color, BitmapSource image)
    {
        if (image.Format != PixelFormats.Gray8 && image.Format != PixelFormats.Gray16)
        {
            image = new FormatConvertedBitmap(image, PixelFormats.Gray8, null, 0);
        }

        int bits = image.Format.BitsPerPixel;
        var raw = new RawImage(image.PixelWidth, image.PixelHeight, bits);
        var bytes = new byte[raw.Pixels.Length * bits / 8];
        image.CopyPixels(bytes, image.PixelWidth * bits / 8, 0);
        if (bits == 8)
        {
            Array.Copy(bytes, raw.Pixels, bytes.Length);
        }
        else
        {
            Buffer.BlockCopy(bytes, 0, raw.Pixels, 0, bytes.Length);
        }

        this.images[channel] = raw;
        this.colors[channel] = color;
    }

    /// <summary>Sets the physical size of a pixel, with the OME units (e.g. "µm").</summary>
    public void SetPhysicalPixelSize(double width, double height, string widthUnit, string heightUnit)
    {
        this.pixelWidth = width;
        this.pixelHeight = height;
        this.pixelWidthUnit = widthUnit;
        this.pixelHeightUnit = heightUnit;
    }

    /// <summary>Writes the file: one page a channel that was set, the OME-XML in the first page's ImageDescription.</summary>
    public void WriteToFile(string path)
    {
        XNamespace ns = "http://www.openmicroscopy.org/Schemas/OME/2016-06";
        var set = Enumerable.Range(0, this.images.Length).Where(c => this.images[c] != null).ToList();
        var first = this.images[set[0]].Descriptor;
        var ome = new XElement(
            ns + "OME",
            new XElement(
                ns + "Image",
                new XAttribute("ID", "Image:0"),
                new XElement(
                    ns + "Pixels",
                    new XAttribute("ID", "Pixels:0"),
                    new XAttribute("DimensionOrder", "XYCZT"),
                    new XAttribute("Type", first.BitsPerPixel == 8 ? "uint8" : "uint16"),
                    new XAttribute("SizeX", first.Width),
                    new XAttribute("SizeY", first.Height),
                    new XAttribute("SizeC", set.Count),
                    new XAttribute("SizeZ", 1),
                    new XAttribute("SizeT", 1),
                    new XAttribute("PhysicalSizeX", this.pixelWidth),
                    new XAttribute("PhysicalSizeXUnit", this.pixelWidthUnit),
                    new XAttribute("PhysicalSizeY", this.pixelHeight),
                    new XAttribute("PhysicalSizeYUnit", this.pixelHeightUnit),
                    set.Select((c, i) => new XElement(
                        ns + "Channel",
                        new XAttribute("ID", "Channel:0:" + i),
                        new XAttribute("Name", "Channel " + c),
                        new XAttribute("SamplesPerPixel", 1),
                        new XAttribute("Color", (this.colors[c].R << 24) | (this.colors[c].G << 16) | (this.colors[c].B << 8) | this.colors[c].A))),
                    set.Select((c, i) => new XElement(
                        ns + "TiffData",
                        new XAttribute("IFD", i),
                        new XAttribute("FirstC", i),
                        new XAttribute("PlaneCount", 1))))));

        // UTF-8 bytes: LibTiff.NET writes a string tag as Latin-1, a byte[] as it is. The resolution (pixels a cm, from µm)
        // is there so that rewriting it in place (SSI.UpdateTiffDPI) doesn't grow the first directory over the next page.
        using var tiff = Tiff.Open(path, "w");
        tiff.SetField(TiffTag.IMAGEDESCRIPTION, Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + ome.ToString(SaveOptions.DisableFormatting)));
        tiff.SetField(TiffTag.XRESOLUTION, 1e4 / this.pixelWidth);
        tiff.SetField(TiffTag.YRESOLUTION, 1e4 / this.pixelHeight);
        tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
        foreach (int c in set)
        {
            ImageFileWriter.WriteTiffPage(tiff, this.images[c]);
        }
    }
}
