using System;
using Rendario.Imaging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms;

/// <summary>
/// Gives the image of a tile.
/// </summary>
public interface ITileImageFactory
{
    /// <summary>Whether loaded images are kept for the next request.</summary>
    bool UseCache { get; set; }

    /// <summary>The image of the tile, from its file.</summary>
    RawImage GetTileImage(Tile tile);
}

/// <summary>
/// Loads tile images from their files, keeping up to a number of bytes of them while UseCache.
/// </summary>
public class TileImageFactory : ITileImageFactory
{
    /// <summary>Keeps up to cacheBytes of images.</summary>
    public TileImageFactory(int cacheBytes)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc/>
    public bool UseCache { get; set; } = true;

    /// <inheritdoc/>
    public RawImage GetTileImage(Tile tile) => throw new NotImplementedException();

    /// <summary>Drops the kept images.</summary>
    public void Clear() => throw new NotImplementedException();
}
