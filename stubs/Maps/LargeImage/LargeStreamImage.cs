// Stand-in for the maker's Maps.Common.LargeImage library: a canvas written as a TIFF into a stream.
using System;
using System.IO;
using Rendario.Imaging;

namespace Maps.Common.LargeImage;

/// <summary>A canvas that writes a TIFF into its stream as its rows come.</summary>
public class LargeStreamImage : LargeImageBase
{
    /// <summary>The stream the TIFF is written into.</summary>
    public Stream Stream => throw new NotImplementedException();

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

/// <summary>Creates a streamed canvas over the stream.</summary>
public class LargeStreamImageFactory : ILargeImageFactory
{
    /// <summary>Canvases write into this stream.</summary>
    public LargeStreamImageFactory(Stream stream)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc/>
    public ILargeImage Create(int width, int height, int bitsPerPixel) => throw new NotImplementedException();
}

/// <summary>A canvas saved as one TIFF file.</summary>
public class LargeTiffImage : LargeImageBase
{
    /// <summary>Writes the image as a TIFF file.</summary>
    public void SaveToFile(string path) => throw new NotImplementedException();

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
