// Stand-in for the maker's Maps.Common.LargeImage library: a canvas written as a TIFF into a stream.
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Maps.Common.LargeImage;

/// <summary>
/// A canvas that writes a TIFF into its stream as its bands of whole rows come, top to bottom.
/// Once written it reads back from the stream, while the stream is open.
/// </summary>
public class LargeStreamImage : LargeImageBase
{
    private readonly Tiff tiff;
    private readonly int bitsPerPixel;

    // the rows, also kept in a temporary file: they read back after the stream is closed and its file renamed
    private readonly FileStream copy = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);

    /// <summary>A black canvas of that size and depth over the stream.</summary>
    public LargeStreamImage(Stream stream, int width, int height, int bitsPerPixel)
    {
        this.Stream = stream;
        this.Width = width;
        this.Height = height;
        this.bitsPerPixel = bitsPerPixel;
        this.tiff = Tiff.ClientOpen("stream", "w", stream, new TiffStream());
        ImageFileWriter.StartTiffPage(this.tiff, width, height, bitsPerPixel);
    }

    /// <summary>The stream the TIFF is written into.</summary>
    public Stream Stream { get; }

    /// <inheritdoc/>
    public override int Width { get; }

    /// <inheritdoc/>
    public override int Height { get; }

    /// <inheritdoc/>
    public override object GetUnderlyingObject() => this.Stream;

    /// <inheritdoc/>
    public override RawImage GetImageData(int x, int y, int width, int height)
    {
        var rows = new RawImage(this.Width, height, this.bitsPerPixel);
        var bytes = new byte[rows.Pixels.Length * 2];
        this.copy.Position = 2L * y * this.Width;
        this.copy.Read(bytes, 0, bytes.Length);
        Buffer.BlockCopy(bytes, 0, rows.Pixels, 0, bytes.Length);
        return ImageUtilities.CopySubImage(rows, new System.Drawing.Rectangle(x, 0, width, height));
    }

    /// <summary>Writes the next band of whole rows (x is 0, y where the last band ended).</summary>
    public override void SetImageData(int x, int y, RawImage data)
    {
        ImageFileWriter.WriteTiffRows(this.tiff, data, y);
        var bytes = new byte[data.Pixels.Length * 2];
        Buffer.BlockCopy(data.Pixels, 0, bytes, 0, bytes.Length);
        this.copy.Position = 2L * y * this.Width;
        this.copy.Write(bytes, 0, bytes.Length);
        if (y + data.Descriptor.Height == this.Height)
        {
            this.tiff.WriteDirectory();
        }
    }

    /// <summary>Closes the stream.</summary>
    public override void Dispose()
    {
        this.tiff.Dispose();
        this.copy.Dispose();
    }
}

/// <summary>Creates a streamed canvas over the stream.</summary>
public class LargeStreamImageFactory : ILargeImageFactory
{
    private readonly Stream stream;

    /// <summary>Canvases write into this stream.</summary>
    public LargeStreamImageFactory(Stream stream)
    {
        this.stream = stream;
    }

    /// <inheritdoc/>
    public ILargeImage Create(int width, int height, int bitsPerPixel) => new LargeStreamImage(this.stream, width, height, bitsPerPixel);
}

/// <summary>A canvas in memory, saved as one TIFF file.</summary>
public class LargeTiffImage : LargeImageBase
{
    private readonly LargeRawImage image;

    /// <summary>A black canvas of that size and depth.</summary>
    public LargeTiffImage(int width, int height, int bitsPerPixel)
    {
        this.image = new LargeRawImage(width, height, bitsPerPixel);
    }

    /// <inheritdoc/>
    public override int Width => this.image.Width;

    /// <inheritdoc/>
    public override int Height => this.image.Height;

    /// <summary>Writes the image as a TIFF file.</summary>
    public void SaveToFile(string path)
    {
        using var tiff = Tiff.Open(path, "w");
        ImageFileWriter.WriteTiffPage(tiff, (RawImage)this.image.GetUnderlyingObject());
    }

    /// <inheritdoc/>
    public override object GetUnderlyingObject() => this.image.GetUnderlyingObject();

    /// <inheritdoc/>
    public override RawImage GetImageData(int x, int y, int width, int height) => this.image.GetImageData(x, y, width, height);

    /// <inheritdoc/>
    public override void SetImageData(int x, int y, RawImage data) => this.image.SetImageData(x, y, data);
}
