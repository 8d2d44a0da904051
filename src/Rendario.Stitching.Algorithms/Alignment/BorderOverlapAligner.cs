using System;
using Microsoft.Extensions.Logging;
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
        this.TileImageProvider = tileImageProvider;
    }

    /// <inheritdoc/>
    public ITileImageFactory TileImageProvider { get; }

    /// <summary>The kind of image data; sets the default score threshold.</summary>
    public TypeOfImageDataType TypeOfImageData { get; set; }

    /// <summary>Sets the score (0..1) below which an offset is not a registration.</summary>
    public void SetScoreThreshold(double scoreThreshold) => throw new NotImplementedException();

    /// <inheritdoc/>
    public TileRegistration Align(TileSet tileSet, Tile tile, Tile neighbor) => throw new NotImplementedException();
}
