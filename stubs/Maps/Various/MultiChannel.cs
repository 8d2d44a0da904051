// Stand-in for the maker's Maps.Common.Various library: channel parameters and the multi-channel flattener (Windows only: WPF).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Maps.Common.Various;

/// <summary>A channel.</summary>
public class Channel
{
    /// <summary>Id.</summary>
    public Guid Guid { get; set; }

    /// <summary>Name.</summary>
    public string Name { get; set; }
}

/// <summary>Display parameters of a channel.</summary>
public class ChannelParameters : Channel
{
    /// <summary>Place among the channels.</summary>
    public int DisplayOrder { get; set; }

    /// <summary>Shown.</summary>
    public bool IsVisible { get; set; }

    /// <summary>Added to the channels below.</summary>
    public bool IsAdditive { get; set; }

    /// <summary>Intensities inverted.</summary>
    public bool IsInverted { get; set; }

    /// <summary>Tint.</summary>
    public System.Windows.Media.Color Color { get; set; }

    /// <summary>Weight, 0..1.</summary>
    public double Opacity { get; set; }

    /// <summary>Intensity shown as full.</summary>
    public ushort PixelMax { get; set; }

    /// <summary>Intensity shown as black.</summary>
    public ushort PixelMin { get; set; }

    /// <summary>Computed black point.</summary>
    public ushort ComputedPixelMin { get; set; }

    /// <summary>Computed white point.</summary>
    public ushort ComputedPixelMax { get; set; }

    /// <summary>Largest intensity of the camera.</summary>
    public ushort CameraPixelMax { get; set; }

    /// <summary>Full scale of the camera.</summary>
    public int CameraScale { get; set; }

    /// <summary>Gamma of the display mapping.</summary>
    public double Gamma { get; set; }

    /// <summary>Zero intensity is transparent.</summary>
    public bool ZeroIsTransparent { get; set; }

    /// <summary>Colour maps.</summary>
    public List<ColorMap> ColorMaps { get; } = new List<ColorMap>();

    /// <summary>Free metadata.</summary>
    public Dictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
}

/// <summary>A colour map of a channel.</summary>
public class ColorMap
{
    /// <summary>Colour.</summary>
    public System.Windows.Media.Color Color { get; set; }

    /// <summary>Solid colour rather than a ramp.</summary>
    public bool IsSolid { get; set; }

    /// <summary>Lowest intensity mapped.</summary>
    public ushort UserMinPixelIntensity { get; set; }

    /// <summary>Highest intensity mapped.</summary>
    public ushort UserMaxPixelIntensity { get; set; }
}

/// <summary>The parameters of all channels of an image.</summary>
public class MultiChannelPreprocessParameters
{
    /// <summary>Name of the file <see cref="WriteToFile"/> writes in the folder.</summary>
    public const string FileName = "channels.xml";

    /// <summary>Creates parameters for that many channels.</summary>
    public MultiChannelPreprocessParameters(int numberOfChannels)
    {
        for (int i = 0; i < numberOfChannels; i++)
        {
            this.Channels.Add(new ChannelParameters());
        }
    }

    /// <summary>One entry a channel (each a <see cref="ChannelParameters"/>).</summary>
    public List<Channel> Channels { get; } = new List<Channel>();

    /// <summary>Writes the parameters into <see cref="FileName"/> in the folder: a Channel element a channel, an element a property.</summary>
    public void WriteToFile(string folder)
    {
        static object Value(object v) => v switch
        {
            System.Windows.Media.Color c => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}",
            List<ColorMap> maps => maps.Select(m => new XElement("ColorMap", Properties(m))),
            Dictionary<string, string> pairs => pairs.Select(e => new XElement("Entry", new XAttribute("Key", e.Key), e.Value)),
            _ => v,
        };
        static IEnumerable<XElement> Properties(object o) => o.GetType().GetProperties().Select(p => new XElement(p.Name, Value(p.GetValue(o))));
        new XElement("MultiChannelPreprocessParameters", this.Channels.Select(c => new XElement("Channel", Properties(c))))
            .Save(Path.Combine(folder, FileName));
    }
}

/// <summary>Composes channel images into one colour image.</summary>
public class MultiChannelFlattener : IDisposable
{
    private readonly Size size;

    /// <summary>For images of that size.</summary>
    public MultiChannelFlattener(Size imageSize)
    {
        this.size = imageSize;
    }

    /// <summary>
    /// Composes the visible channels in display order (intensity from PixelMin..PixelMax to 0..1, gamma, inversion,
    /// tint, opacity; additive or laid over) and writes the colour image: 8-bit RGB TIFF, else by the extension.
    /// </summary>
    public void CreateMultiChannel(IList<RawImage> images, MultiChannelPreprocessParameters parameters, string targetFilename)
    {
        int width = this.size.Width, height = this.size.Height;
        var layers = images.Zip(parameters.Channels.Cast<ChannelParameters>(), (image, p) => (image, p))
            .Where(l => l.p.IsVisible)
            .OrderBy(l => l.p.DisplayOrder)
            .Select(l => (l.image, l.p, table: Table(l.p), tint: new[] { l.p.Color.R / 255f, l.p.Color.G / 255f, l.p.Color.B / 255f }))
            .ToList();
        var sum = new float[width * 3];
        var row = new byte[width * 3];

        // the row y into row, as RGB or BGR
        void Compose(int y, bool bgr)
        {
            Array.Clear(sum, 0, sum.Length);
            foreach (var (image, p, table, tint) in layers)
            {
                float opacity = (float)p.Opacity;
                int offset = y * image.Descriptor.Width;
                for (int x = 0; x < width; x++)
                {
                    float v = table[image.Pixels[offset + x]];
                    for (int k = 0; k < 3; k++)
                    {
                        float below = sum[(3 * x) + k], colour = v * tint[k] * opacity;
                        sum[(3 * x) + k] = p.IsAdditive ? Math.Min(1, below + colour) : (below * (1 - opacity)) + colour;
                    }
                }
            }

            for (int x = 0; x < width; x++)
            {
                for (int k = 0; k < 3; k++)
                {
                    row[(3 * x) + (bgr ? 2 - k : k)] = (byte)((sum[(3 * x) + k] * 255) + 0.5f);
                }
            }
        }

        if (ImageFileReader.IsTiff(targetFilename))
        {
            using var tiff = Tiff.Open(targetFilename, "w");
            tiff.SetField(TiffTag.IMAGEWIDTH, width);
            tiff.SetField(TiffTag.IMAGELENGTH, height);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tiff.SetField(TiffTag.ROWSPERSTRIP, Math.Max(1, 65536 / row.Length));
            for (int y = 0; y < height; y++)
            {
                Compose(y, false);
                tiff.WriteScanline(row, y);
            }

            tiff.WriteDirectory();
            return;
        }

        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        for (int y = 0; y < height; y++)
        {
            Compose(y, true);
            Marshal.Copy(row, 0, data.Scan0 + (y * data.Stride), row.Length);
        }

        bitmap.UnlockBits(data);
        string extension = "*" + Path.GetExtension(targetFilename).ToUpperInvariant();
        bitmap.Save(targetFilename, ImageCodecInfo.GetImageEncoders().First(c => c.FilenameExtension.Split(';').Contains(extension)), null);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
    }

    // 0..1 display intensity of every pixel value of the channel
    private static float[] Table(ChannelParameters p)
    {
        var table = new float[ushort.MaxValue + 1];
        double gamma = p.Gamma == 0 ? 1 : p.Gamma;
        for (int v = 0; v < table.Length; v++)
        {
            double t = Math.Pow(Math.Max(0, Math.Min(1, (v - p.PixelMin) / (double)Math.Max(1, p.PixelMax - p.PixelMin))), 1 / gamma);
            table[v] = (float)(p.IsInverted ? 1 - t : t);
        }

        return table;
    }
}
