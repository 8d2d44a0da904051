// Stand-in for the maker's Maps.Common.LargeImage library: a canvas kept as a tiled image pyramid.
using System;
using System.Drawing.Imaging;
using Maps.Common.Pyramid;
using Rendario.Imaging;

namespace Maps.Common.LargeImage;

/// <summary>A canvas whose underlying object is an <see cref="ImagePyramid"/> under a target folder.</summary>
public class LargePyramidImage : LargeImageBase
{
    /// <inheritdoc/>
    public override int Width => throw new NotImplementedException();

    /// <inheritdoc/>
    public override int Height => throw new NotImplementedException();

    /// <inheritdoc/>
    public override object GetUnderlyingObject() => throw new NotImplementedException();

    /// <inheritdoc/>
    public override RawImage GetImageData(int x, int y, int width, int height) => throw new NotImplementedException();

    /// <inheritdoc/>
    public override void SetImageData(int x, int y, RawImage data) => throw new NotImplementedException();
}

/// <summary>Creates pyramid canvases.</summary>
public class LargePyramidImageFactory : ILargeImageFactory
{
    /// <summary>Pyramids under path, 8-bit (Format8bppIndexed) or 16-bit (Format16bppGrayScale).</summary>
    public LargePyramidImageFactory(string path, PixelFormat pixelFormat, bool zeroIsTransparent)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc/>
    public ILargeImage Create(int width, int height, int bitsPerPixel) => throw new NotImplementedException();
}
