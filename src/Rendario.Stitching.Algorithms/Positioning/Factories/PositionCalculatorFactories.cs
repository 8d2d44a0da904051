using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning.Factories;

/// <summary>
/// Creates multi-pass position calculators.
/// </summary>
public class MultiPassPositionCalculatorFactory
{
    /// <summary>A calculator whose tile set and registrations are set later.</summary>
    public MultiPassPositionCalculator Create() => new MultiPassPositionCalculator();

    /// <summary>A calculator for the tile set and its registrations.</summary>
    public MultiPassPositionCalculator Create(TileSet tileSet, TileRegistrationCollection registrations) =>
        new MultiPassPositionCalculator { TileSet = tileSet, TileRegistrations = registrations };
}

/// <summary>
/// Creates initial position calculators.
/// </summary>
public class InitialPositionCalculatorFactory
{
    /// <summary>A calculator for the tile set.</summary>
    public InitialPositionCalculator Create(TileSet tileSet) => new InitialPositionCalculator(tileSet);
}
