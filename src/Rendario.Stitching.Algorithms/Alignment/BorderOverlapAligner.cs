using System;
using System.Drawing;
using Microsoft.Extensions.Logging;
using Rendario.Imaging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Alignment;

/// <summary>
/// Registers a tile against a neighbour.
/// </summary>
public interface ITileSetAligner
{
    /// <summary>Where the tile images come from.</summary>
    ITileImageFactory TileImageProvider { get; }

    /// <summary>The offset of the neighbour to the tile, or null when their overlaps don't match well enough.</summary>
    TileRegistration Align(TileSet tileSet, Tile tile, Tile neighbor);
}

/// <summary>
/// Finds the offset of a neighbour by comparing the overlapping borders of the two tiles.
/// </summary>
public class BorderOverlapAligner : ITileSetAligner
{
    private readonly ILogger logger;
    private double? scoreThreshold;

    /// <summary>Kinds of image data, each with its preset.</summary>
    public enum TypeOfImageDataType
    {
        /// <summary>Fluorescence: bright signal on a dark background.</summary>
        Fluorescent,

        /// <summary>Bright field: dark signal on a bright background.</summary>
        Brightfield
    }

    /// <summary>Creates the aligner; the logger may be null.</summary>
    public BorderOverlapAligner(ILogger logger, ITileImageFactory tileImageProvider)
    {
        this.logger = logger;
        this.TileImageProvider = tileImageProvider;
    }

    /// <inheritdoc/>
    public ITileImageFactory TileImageProvider { get; }

    /// <summary>The kind of image data; sets the default score threshold.</summary>
    public TypeOfImageDataType TypeOfImageData { get; set; }

    // Presets: bright field is smooth, low-contrast texture and shading, whose unrelated borders match by chance
    // up to about 0.7 somewhere in the search range (0.8); fluorescence is sparse spots on a dark, noisy background,
    // which rarely meet by chance while the right offset scores lower for the noise (0.6).
    private double ScoreThreshold => this.scoreThreshold ?? (this.TypeOfImageData == TypeOfImageDataType.Brightfield ? 0.8 : 0.6);

    /// <summary>Sets the score (0..1) below which an offset is not a registration.</summary>
    public void SetScoreThreshold(double scoreThreshold) => this.scoreThreshold = scoreThreshold;

    /// <inheritdoc/>
    public TileRegistration Align(TileSet tileSet, Tile tile, Tile neighbor)
    {
        var image = this.TileImageProvider.GetTileImage(tile);
        var neighborImage = this.TileImageProvider.GetTileImage(neighbor);
        int width = tileSet.TileWidth > 0 ? tileSet.TileWidth : image.Descriptor.Width;
        int height = tileSet.TileHeight > 0 ? tileSet.TileHeight : image.Descriptor.Height;
        int columns = neighbor.Column - tile.Column, rows = neighbor.Row - tile.Row;
        var nominal = new Point((int)Math.Round(columns * width * (1 - tileSet.Overlap)), (int)Math.Round(rows * height * (1 - tileSet.Overlap)));

        // Search range: along the axis joining the tiles, a third of the nominal overlap width (at least two thirds
        // of it stay compared); across it, 5 % of the tile size.
        int rangeX = (int)Math.Ceiling(width * (columns != 0 ? tileSet.Overlap / 3 : 0.05));
        int rangeY = (int)Math.Ceiling(height * (rows != 0 ? tileSet.Overlap / 3 : 0.05));

        // Every offset of the range scored on every step-th pixel each way, then the offsets around the best on all pixels.
        int step = Math.Max(1, (int)(Math.Min(width, height) * tileSet.Overlap / 16));
        var coarse = Search(image, neighborImage, nominal, rangeX, rangeY, step);
        var (score, offset) = Search(image, neighborImage, coarse.Offset, step, step, 1);
        if (score < this.ScoreThreshold)
        {
            return null;
        }

        this.logger?.LogDebug("{Tile} to {Neighbor}: offset {Offset}, score {Score:F3}", tile, neighbor, offset, score);
        return new TileRegistration { Row = tile.Row, Column = tile.Column, NeighborRow = neighbor.Row, NeighborColumn = neighbor.Column, Offset = offset, Score = score };
    }

    private static (double Score, Point Offset) Search(RawImage image, RawImage neighborImage, Point center, int rangeX, int rangeY, int step)
    {
        var best = (Score: -1.0, Offset: center);
        for (int y = center.Y - rangeY; y <= center.Y + rangeY; y++)
        {
            for (int x = center.X - rangeX; x <= center.X + rangeX; x++)
            {
                double score = Score(image, neighborImage, x, y, step);
                if (score > best.Score)
                {
                    best = (score, new Point(x, y));
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Normalised cross-correlation, clamped to 0..1, of the tile and the neighbour placed at (dx, dy) over their
    /// overlap, sampled every step pixels; 0 when either side is flat. The sums of integer pixels stay exact in
    /// doubles, so a flat side gives a variance of exactly 0.
    /// </summary>
    private static double Score(RawImage image, RawImage neighborImage, int dx, int dy, int step)
    {
        int width = image.Descriptor.Width, neighborWidth = neighborImage.Descriptor.Width;
        int right = Math.Min(width, dx + neighborWidth), bottom = Math.Min(image.Descriptor.Height, dy + neighborImage.Descriptor.Height);
        double n = 0, sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
        for (int y = Math.Max(0, dy); y < bottom; y += step)
        {
            for (int x = Math.Max(0, dx); x < right; x += step)
            {
                double a = image.Pixels[(y * width) + x], b = neighborImage.Pixels[((y - dy) * neighborWidth) + x - dx];
                n++;
                sa += a;
                sb += b;
                saa += a * a;
                sbb += b * b;
                sab += a * b;
            }
        }

        double variances = ((n * saa) - (sa * sa)) * ((n * sbb) - (sb * sb));
        return variances > 0 ? Math.Max(0, Math.Min(1, ((n * sab) - (sa * sb)) / Math.Sqrt(variances))) : 0;
    }
}
