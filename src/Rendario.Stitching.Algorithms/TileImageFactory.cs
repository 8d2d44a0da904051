using System.Collections.Generic;
using System.Linq;
using Rendario.Imaging;
using Rendario.Imaging.IO;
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
    private readonly int cacheBytes;

    // The kept images, the least recently used first.
    private readonly List<(string Path, RawImage Image)> cache = new List<(string, RawImage)>();

    /// <summary>Keeps up to cacheBytes of images.</summary>
    public TileImageFactory(int cacheBytes)
    {
        this.cacheBytes = cacheBytes;
    }

    /// <inheritdoc/>
    public bool UseCache { get; set; } = true;

    /// <inheritdoc/>
    public RawImage GetTileImage(Tile tile)
    {
        var kept = this.cache.FirstOrDefault(item => item.Path == tile.ImageFileFullPath);
        if (kept.Image == null)
        {
            kept = (tile.ImageFileFullPath, ImageFileReader.Load(tile.ImageFileFullPath));
            if (!this.UseCache)
            {
                return kept.Image;
            }
        }
        else
        {
            this.cache.Remove(kept);
        }

        this.cache.Add(kept);
        while (this.cache.Sum(item => 2L * item.Image.Pixels.Length) > this.cacheBytes)
        {
            this.cache.RemoveAt(0);
        }

        return kept.Image;
    }

    /// <summary>Drops the kept images.</summary>
    public void Clear() => this.cache.Clear();
}
