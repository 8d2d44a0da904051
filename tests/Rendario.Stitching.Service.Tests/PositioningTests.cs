/*
 * Checks tile positioning on a 3-row grid of 100 px tiles whose registrations are taken from known
 * true positions. It runs both through the hosted service, whose answers arrive as callbacks, and
 * through the calculators called directly. Grid lays the tiles on their nominal places, and
 * Registrations links each tile to its right and bottom neighbour by the true offset, optionally
 * with one link 40 px off.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Algorithms.Positioning;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Service.Tests;

/// <summary>
/// The shared collection keeps these tests from running in parallel with the other tests in it, and
/// the class fixture shares one hosted service among this class's tests.
/// </summary>
[Collection("service")]
public class PositioningTests : IClassFixture<HostedService>
{
    // True positions of 3x3 tiles of 100 px, 10% overlap, up to 6 px off the grid.
    private static readonly Point[,] Truth = TestImages.JitteredGrid(3, 3, new Size(90, 90), 6, 0, 7);

    private readonly HostedService service;

    public PositioningTests(HostedService service) => this.service = service;

    [Fact]
    public void CalculatePositionsOverWcfReturnsThePositions()
    {
        this.service.Client.CalculatePositions(Grid(3), Registrations(false), OptimizationOptions.Full);

        var results = this.service.Callback.Next<PositioningResults>();
        Assert.Equal(TileSetWorkerResults.OperationResult.Success, results.OperationResults.ExecutionResult);
        AssertTruePositions(results.TileSet);
    }

    [Fact]
    public void FullDropsTheFalseRegistrationFastFitsItIn()
    {
        // Registration 7 is the bottom link from (0,1) to (1,1), pushed 40 px to the right when
        // the outlier is on.
        var registrations = Registrations(true);
        var (full, fast) = (Grid(3), Grid(3));

        new MultiPassPositionCalculator { TileSet = full, TileRegistrations = registrations }.CalculateAllPositions();
        new MultiPassPositionCalculator { TileSet = fast, TileRegistrations = registrations, SinglePass = true }.CalculateAllPositions();

        AssertTruePositions(full);
        Assert.Equal(12, registrations.Count);
        Assert.Contains(fast.Tiles, t => Square(t.PositioningDetails.Position, Expected(t)) > 4);
        // The single pass fits the false link too, so its summed squared misfit over all 12 links
        // is lower, even though some tile lands more than 2 px from the truth.
        Assert.True(Misfit(fast, registrations) < Misfit(full, registrations));
    }

    [Fact]
    public void UnregisteredTileStaysUnanchoredPairSharesTheMove()
    {
        var tileSet = Grid(5);
        var registrations = Registrations(false);
        // (1,4), (2,4): grid places (360, 90), (360, 180); linked to each other only.
        registrations.Add(new TileRegistration { Row = 1, Column = 4, NeighborRow = 2, NeighborColumn = 4, Offset = new Point(8, 96), Score = 0.5 });

        new MultiPassPositionCalculator { TileSet = tileSet, TileRegistrations = registrations }.CalculateAllPositions();

        // Columns 3 and 4 have no links to the registered block, so (0,3) stays on its grid place
        // 3 × 90 = 270. The pair (1,4), (2,4) differs from the grid offset (0, 90) by (8, 6), and
        // each tile takes half of that: (−4, −3) and (+4, +3).
        AssertTruePositions(tileSet);
        Assert.Equal(new Point(270, 0), At(tileSet, 0, 3));
        Assert.Equal(new Point(356, 87), At(tileSet, 1, 4));
        Assert.Equal(new Point(364, 183), At(tileSet, 2, 4));
    }

    [Fact]
    public void InitialPositionsPlaceOnlyNeverPlacedTilesOnTheGrid()
    {
        var tileSet = new TileSet { TileWidth = 100, TileHeight = 80, Overlap = 0.15 };
        tileSet.Tiles.Add(new Tile { Row = 1, Column = 2 });
        tileSet.Tiles.Add(new Tile { Row = 2, Column = 1, PositioningDetails = { UnalignedPosition = new Point(7, 9) } });

        new InitialPositionCalculator(tileSet).UpdateInitialPositionsOnly();

        // The grid step is the size less the overlap: 100 × 0.85 = 85 and 80 × 0.85 = 68, so row
        // 1, column 2 goes to (170, 68), while the tile that already has a position keeps it.
        Assert.Equal(new Point(170, 68), tileSet.Tiles[0].PositioningDetails.UnalignedPosition);
        Assert.Equal(new Point(7, 9), tileSet.Tiles[1].PositioningDetails.UnalignedPosition);
    }

    [Fact]
    public void OptimizeTilesAnswersWithTheRegistrationsItWasGiven()
    {
        this.service.Client.OptimizeTiles(Grid(3), Registrations(true), 3);

        var given = Registrations(true).Select(r => r.ToString());
        Assert.Equal(given, this.service.Callback.Next<OptimizationResults>().Registrations.Select(r => r.ToString()));
    }

    [Fact]
    public void ARegistrationOfAMissingTileFailsTheCalculation()
    {
        var registrations = Registrations(false);
        // Column 5 is outside the 3-column grid, so this link names a tile that doesn't exist.
        registrations[0].NeighborColumn = 5;
        this.service.Client.CalculatePositions(Grid(3), registrations, OptimizationOptions.Full);

        Assert.Equal(TileSetWorkerResults.OperationResult.Failed, this.service.Callback.Next<PositioningResults>().OperationResults.ExecutionResult);
        // The Error state is polled for up to 10 s rather than read once.
        Assert.True(SpinWait.SpinUntil(() => this.service.Callback.States.Any(s => s.State == StitchManagerState.Error), TimeSpan.FromSeconds(10)));
    }

    private static TileSet Grid(int columns)
    {
        var tileSet = new TileSet { TileWidth = 100, TileHeight = 100, Overlap = 0.1 };
        // Tile i goes to row i / columns and column i % columns, three rows in all; with 5
        // columns, for example, tile 7 is (1, 2).
        tileSet.Tiles.AddRange(Enumerable.Range(0, 3 * columns).Select(i => new Tile { Row = i / columns, Column = i % columns }));
        new InitialPositionCalculator(tileSet).UpdateInitialPositionsOnly();
        return tileSet;
    }

    // Right and bottom neighbours, from the true positions; the outlier is 40 px off.
    private static TileRegistrationCollection Registrations(bool outlier)
    {
        var registrations = new TileRegistrationCollection();
        for (int i = 0; i < 12; i++)
        {
            // Entries 0–5 link right over 3 rows × 2 columns (r = i / 2, c = i % 2), and entries
            // 6–11 link down over 2 rows × 3 columns.
            var (r, c) = i < 6 ? (i / 2, i % 2) : ((i - 6) / 3, (i - 6) % 3);
            var (nr, nc) = i < 6 ? (r, c + 1) : (r + 1, c);
            var offset = Truth[nr, nc] - (Size)Truth[r, c] + (outlier && i == 7 ? new Size(40, 0) : Size.Empty);
            registrations.Add(new TileRegistration { Row = r, Column = c, NeighborRow = nr, NeighborColumn = nc, Offset = offset, Score = 0.9 });
        }

        return registrations;
    }

    /// <summary>
    /// The truth is taken relative to tile (0,0), which is how calculated positions are compared.
    /// </summary>
    private static Point Expected(Tile tile) => Truth[tile.Row, tile.Column] - (Size)Truth[0, 0];

    private static double Square(Point a, Point b) => Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2);

    private static void AssertTruePositions(TileSet tileSet)
    {
        foreach (var tile in tileSet.Tiles.Where(t => t.Column < 3))
        {
            // A squared distance of at most 1 allows one pixel off on one axis only; only columns
            // 0–2 have true positions.
            Assert.True(Square(tile.PositioningDetails.Position, Expected(tile)) <= 1, tile.ToString());
        }
    }

    private static Point At(TileSet set, int row, int column) => set.Tiles.TileAt(row, column).PositioningDetails.Position;

    /// <summary>
    /// Sums over all links the squared gap between the placed neighbour-minus-tile offset and the
    /// registered offset.
    /// </summary>
    private static double Misfit(TileSet set, TileRegistrationCollection registrations) =>
        registrations.Sum(r => Square(At(set, r.NeighborRow, r.NeighborColumn) - (Size)At(set, r.Row, r.Column), r.Offset));
}
