using System;
using System.Drawing;
using Maps.Common.LargeImage;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// Puts the tiles of a tile set at their positions into one canvas.
/// </summary>
public abstract class TileSetBlender
{
    /// <summary>With the canvas size, when given.</summary>
    protected TileSetBlender(Size? customSize)
    {
        this.CustomSize = customSize;
    }

    /// <summary>Size of the canvas, when set.</summary>
    public Size? CustomSize { get; }

    /// <summary>Where the tile images come from.</summary>
    public ITileImageFactory TileImageProvider { get; set; }

    /// <summary>Creates the canvas.</summary>
    public ILargeImageFactory CanvasProvider { get; set; }

    /// <summary>The registrations of the tile set.</summary>
    public TileRegistrationCollection TileRegistrations { get; set; }

    /// <summary>Crop the ragged border so the image holds only covered pixels.</summary>
    public bool EnableCropping { get; set; }

    /// <summary>Bring the tiles to one mean brightness.</summary>
    public bool NormalizeBrightness { get; set; }

    /// <summary>
    /// Stitches the tiles; progress(percentage, status) returns false when the operation is aborted.
    /// </summary>
    public ILargeImage Blend(TileSet tileSet, Func<int, string, bool> progress) => throw new NotImplementedException();
}

/// <summary>
/// Pastes each tile whole over the ones before it.
/// </summary>
public class SimpleBlender : TileSetBlender
{
    /// <summary>With the canvas size, when given.</summary>
    public SimpleBlender(Size? customSize)
        : base(customSize)
    {
    }

    /// <summary>Paste in reverse order, so the first tile ends on top.</summary>
    public bool UseInversedTileStitchOrder { get; set; }
}

/// <summary>
/// Blends across each overlap so no seam shows.
/// </summary>
public class EnhancedGradualBlender : TileSetBlender
{
    /// <summary>With the canvas size, when given.</summary>
    public EnhancedGradualBlender(Size? customSize)
        : base(customSize)
    {
    }

    /// <summary>Blend across the overlaps.</summary>
    public bool EnableBlending { get; set; }

    /// <summary>Reduce artifacts.</summary>
    public bool EnableArtifactReduction { get; set; }

    /// <summary>Blend where four tiles meet.</summary>
    public bool EnableCornerTilesBlending { get; set; }
}
