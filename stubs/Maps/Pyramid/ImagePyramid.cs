// Stand-in for the maker's Maps.Common.Pyramid library: a tiled image pyramid on disk.
using System;
using Rendario.Types;

namespace Maps.Common.Pyramid;

/// <summary>Tiles of an image at halving resolutions under a folder, with a definition file.</summary>
public class ImagePyramid
{
    /// <summary>Size of a pixel.</summary>
    public SizeLength PixelSize { get; set; }

    /// <summary>Size of the whole image.</summary>
    public SizeLength PhysicalSize { get; set; }

    /// <summary>Writes the definition file under path.</summary>
    public void WriteDefinitionFiles(string path) => throw new NotImplementedException();
}
