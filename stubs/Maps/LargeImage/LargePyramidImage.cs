// Stand-in for the maker's Maps.Common.LargeImage library: a canvas kept as a tiled image pyramid.
using System.Drawing.Imaging;
using Maps.Common.Pyramid;
using Rendario.Imaging;

namespace Maps.Common.LargeImage;

/// <summary>A canvas whose underlying object is an <see cref="ImagePyramid"/> under a target folder.</summary>
public class LargePyramidImage : LargeImageBase
{
    private readonly ImagePyramid pyramid;

    /// <summary>The canvas of the pyramid.</summary>
    public LargePyramidImage(ImagePyramid pyramid)
    {
        this.pyramid = pyramid;
    }

    /// <inheritdoc/>
    public override int Width => this.pyramid.Width;

    /// <inheritdoc/>
    public override int Height => this.pyramid.Height;

    /// <inheritdoc/>
    public override object GetUnderlyingObject() => this.pyramid;

    /// <inheritdoc/>
    public override RawImage GetImageData(int x, int y, int width, int height) => this.pyramid.GetImageData(x, y, width, height);

    /// <summary>Adds the next band of whole rows (x is 0, y where the last band ended).</summary>
    public override void SetImageData(int x, int y, RawImage data) => this.pyramid.AddRows(data);
}

/// <summary>Creates pyramid canvases.</summary>
public class LargePyramidImageFactory : ILargeImageFactory
{
    private readonly string path;
    private readonly PixelFormat pixelFormat;
    private readonly bool zeroIsTransparent;

    /// <summary>Pyramids under path, 8-bit (Format8bppIndexed) or 16-bit (Format16bppGrayScale).</summary>
    public LargePyramidImageFactory(string path, PixelFormat pixelFormat, bool zeroIsTransparent)
    {
        this.path = path;
        this.pixelFormat = pixelFormat;
        this.zeroIsTransparent = zeroIsTransparent;
    }

    /// <summary>A pyramid canvas at the factory's depth; the tiles' depth is not used.</summary>
    public ILargeImage Create(int width, int height, int bitsPerPixel) =>
        new LargePyramidImage(new ImagePyramid(this.path, width, height, this.pixelFormat == PixelFormat.Format16bppGrayScale ? 16 : 8, this.zeroIsTransparent));
}
