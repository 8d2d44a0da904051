// Stand-in for the maker's Maps.Common.LargeImage library: the canvases a tile set is stitched into.
using System;
using Rendario.Imaging;

namespace Maps.Common.LargeImage;

/// <summary>
/// An image that may be too large to hold at once. The stitching writes it with <see cref="SetImageData"/>
/// in bands of whole rows, from top to bottom.
/// </summary>
public interface ILargeImage : IDisposable
{
    /// <summary>Width in pixels.</summary>
    int Width { get; }

    /// <summary>Height in pixels.</summary>
    int Height { get; }

    /// <summary>The whole image scaled down to the given width.</summary>
    RawImage GetPreview(int width);

    /// <summary>What holds the pixels: a RawImage, an ImagePyramid, the stream.</summary>
    object GetUnderlyingObject();

    /// <summary>A copy of a part of the image.</summary>
    RawImage GetImageData(int x, int y, int width, int height);

    /// <summary>Writes the data into the image with its top left corner at x, y.</summary>
    void SetImageData(int x, int y, RawImage data);
}

/// <summary>Creates canvases.</summary>
public interface ILargeImageFactory
{
    /// <summary>A black canvas of that size and depth.</summary>
    ILargeImage Create(int width, int height, int bitsPerPixel);
}

/// <summary>What the canvases share: the preview, made from the image data.</summary>
public abstract class LargeImageBase : ILargeImage
{
    /// <inheritdoc/>
    public abstract int Width { get; }

    /// <inheritdoc/>
    public abstract int Height { get; }

    /// <inheritdoc/>
    public abstract object GetUnderlyingObject();

    /// <inheritdoc/>
    public abstract RawImage GetImageData(int x, int y, int width, int height);

    /// <inheritdoc/>
    public abstract void SetImageData(int x, int y, RawImage data);

    /// <summary>The whole image scaled to the width (height in proportion, rounded up), each pixel the mean of those it covers.</summary>
    public virtual RawImage GetPreview(int width)
    {
        var source = this.GetImageData(0, 0, this.Width, this.Height);
        int height = (int)Math.Ceiling(width * (double)this.Height / this.Width);
        var preview = new RawImage(width, height, source.Descriptor.BitsPerPixel);
        for (int y = 0; y < height; y++)
        {
            int y0 = y * this.Height / height, y1 = Math.Max(y0 + 1, (y + 1) * this.Height / height);
            for (int x = 0; x < width; x++)
            {
                int x0 = x * this.Width / width, x1 = Math.Max(x0 + 1, (x + 1) * this.Width / width);
                long sum = 0;
                for (int sy = y0; sy < y1; sy++)
                {
                    for (int sx = x0; sx < x1; sx++)
                    {
                        sum += source[sx, sy];
                    }
                }

                preview[x, y] = (ushort)(sum / ((y1 - y0) * (x1 - x0)));
            }
        }

        return preview;
    }

    /// <inheritdoc/>
    public virtual void Dispose()
    {
    }
}

/// <summary>A canvas held whole in memory as one RawImage.</summary>
public class LargeRawImage : LargeImageBase
{
    private readonly RawImage image;

    /// <summary>Creates a black canvas.</summary>
    public LargeRawImage(int width, int height, int bitsPerPixel)
    {
        this.image = new RawImage(width, height, bitsPerPixel);
    }

    /// <inheritdoc/>
    public override int Width => this.image.Descriptor.Width;

    /// <inheritdoc/>
    public override int Height => this.image.Descriptor.Height;

    /// <inheritdoc/>
    public override object GetUnderlyingObject() => this.image;

    /// <inheritdoc/>
    public override RawImage GetImageData(int x, int y, int width, int height) =>
        ImageUtilities.CopySubImage(this.image, new System.Drawing.Rectangle(x, y, width, height));

    /// <inheritdoc/>
    public override void SetImageData(int x, int y, RawImage data) =>
        ImageUtilities.PasteImage(this.image, new System.Drawing.Point(x, y), data);
}

/// <summary>Creates in-memory canvases.</summary>
public class LargeRawImageFactory : ILargeImageFactory
{
    /// <inheritdoc/>
    public ILargeImage Create(int width, int height, int bitsPerPixel) => new LargeRawImage(width, height, bitsPerPixel);
}
