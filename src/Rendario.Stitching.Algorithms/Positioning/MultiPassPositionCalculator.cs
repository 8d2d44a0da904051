using System;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning;

/// <summary>
/// Calculates the positions of all tiles from their registrations, in several passes.
/// </summary>
public class MultiPassPositionCalculator
{
    /// <summary>The tile set whose positions are calculated.</summary>
    public TileSet TileSet { get; set; }

    /// <summary>The registrations of the tile set.</summary>
    public TileRegistrationCollection TileRegistrations { get; set; }

    /// <summary>Make one pass over the registrations as they are.</summary>
    public bool SinglePass { get; set; }

    /// <summary>Writes the position of each tile.</summary>
    public void CalculateAllPositions() => throw new NotImplementedException();
}

/// <summary>
/// Places never-placed tiles on the grid.
/// </summary>
public class InitialPositionCalculator
{
    /// <summary>For the tile set.</summary>
    public InitialPositionCalculator(TileSet tileSet)
    {
        this.TileSet = tileSet;
    }

    /// <summary>The tile set.</summary>
    public TileSet TileSet { get; }

    /// <summary>Places each tile whose UnalignedPosition is empty on the grid.</summary>
    public void UpdateInitialPositionsOnly() => throw new NotImplementedException();
}
