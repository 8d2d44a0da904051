using System.Collections.Generic;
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
    private readonly Dictionary<string, RawImage> cache = new Dictionary<string, RawImage>();
    private readonly Queue<string> loadOrder = new Queue<string>();
    private long cachedBytes;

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
        lock (this.cache)
        {
            if (this.cache.TryGetValue(tile.ImageFileFullPath, out var image))
            {
                return image;
            }

            image = ImageFileReader.Load(tile.ImageFileFullPath);
            if (this.UseCache)
            {
                this.cache[tile.ImageFileFullPath] = image;
                this.loadOrder.Enqueue(tile.ImageFileFullPath);
                this.cachedBytes += image.Pixels.Length * 2L;
                while (this.cachedBytes > this.cacheBytes)
                {
                    var oldest = this.loadOrder.Dequeue();
                    this.cachedBytes -= this.cache[oldest].Pixels.Length * 2L;
                    this.cache.Remove(oldest);
                }
            }

            return image;
        }
    }

    /// <summary>Drops the kept images.</summary>
    public void Clear()
    {
        lock (this.cache)
        {
            this.cache.Clear();
            this.loadOrder.Clear();
            this.cachedBytes = 0;
        }
    }
}
