/*
 * Checks border-overlap registration of 200 px tiles cut from one texture with known true
 * positions, both through the hosted service and through BorderOverlapAligner and StitchManager
 * called directly. AssertOffset accepts a registration when its offset is within one pixel of the
 * neighbour-minus-tile true offset on each axis and its score exceeds 0.9. The cases cover results
 * and state reports over the service, unreadable and missing tiles, score thresholds, 16-bit
 * images and abort.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Types;
using Xunit;
using Result = Rendario.Stitching.Types.TileSetWorkerResults.OperationResult;

namespace Rendario.Stitching.Service.Tests;

/// <summary>
/// Shares the service collection, so these tests don't run in parallel with the other tests in it.
/// </summary>
[Collection("service")]
public class RegistrationTests
{
    private static readonly AdjacentPosition[] All = [AdjacentPosition.Left, AdjacentPosition.Top, AdjacentPosition.Right, AdjacentPosition.Bottom];

    [Fact]
    public void RegistersTheCentreTileAgainstItsNeighboursThroughTheService()
    {
        var tileSet = Grid(out var positions, extension: ".png");
        using var service = new HostedService();

        service.Client.RegisterTile(tileSet, new TileRegistrationCollection(), 1, 1, All, new RegistrationOptions());
        var results = service.Callback.Next<ImageRegistrationResults>();

        Assert.Equal(Result.Success, results.OperationResults.ExecutionResult);
        Assert.Equal(1, results.OperationResults.NumberOfProcessedTiles);
        // Centre tile (1,1) has four neighbours, so one processed tile yields four registrations.
        Assert.Equal(4, results.Registrations.Count);
        results.Registrations.ForEach(r => AssertOffset(positions, r));
        // States arrive through the callback and are polled until both have come in.
        Assert.True(SpinWait.SpinUntil(() => service.Callback.States.Count == 2, 5000));
        Assert.Equal([StitchManagerState.Busy, StitchManagerState.Done], service.Callback.States.Select(s => s.State));
        Assert.Contains(service.Callback.Progress, p => p.Percentage == 100 && p.Status != "");
    }

    [Fact]
    public void UnreadableFileFailsWithItsMessageMissingTilesAreSkippedAndTheServiceStaysUp()
    {
        var tileSet = Grid(out _);
        File.WriteAllText(tileSet.Tiles.TileAt(0, 1).ImageFileFullPath, "not an image");
        using var service = new HostedService();
        ImageRegistrationResults Register(int row, int column)
        {
            service.Client.RegisterTile(tileSet, new TileRegistrationCollection(), row, column, All, new RegistrationOptions());
            return service.Callback.Next<ImageRegistrationResults>();
        }

        var failed = Register(1, 1).OperationResults;
        Assert.Equal(Result.Failed, failed.ExecutionResult);
        // Tile (0,1), the centre's top neighbour, now holds text, and its reader's error message
        // comes back in the result.
        Assert.StartsWith("Not a TIFF file", failed.ErrorMessage);

        // There is no tile at (5,5), so nothing is processed, yet the result is a success.
        var noTile = Register(5, 5).OperationResults;
        Assert.Equal(Result.Success, noTile.ExecutionResult);
        Assert.Equal(0, noTile.NumberOfProcessedTiles);

        // Corner (2,0) has only a top and a right neighbour, neither of them the broken tile, so
        // it succeeds with two registrations after the earlier failure.
        var corner = Register(2, 0);
        Assert.Equal(Result.Success, corner.OperationResults.ExecutionResult);
        Assert.Equal(2, corner.Registrations.Count);
    }

    [Fact]
    public void FlatOverlapsNeverRegisterWeakOnesDependOnThePresetOrTheSetThreshold()
    {
        var tileSet = Grid(out _);
        var folder = TestImages.NewFolder();
        var weak = ImageFileReader.Load(tileSet.Tiles.TileAt(1, 2).ImageFileFullPath);
        var other = TestImages.Texture(200, 200, 9);
        for (int i = 0; i < weak.Pixels.Length; i++)
        {
            // Mixes each pixel 3 : 2 with an unrelated texture; for example, 100 and 200 give (300
            // + 400) / 5 = 140, so the overlap still matches, but less strongly.
            weak.Pixels[i] = (ushort)(((3 * weak.Pixels[i]) + (2 * other.Pixels[i])) / 5);
        }

        Tile Save(string name, RawImage image)
        {
            ImageFileWriter.Save(Path.Combine(folder, name), image);
            return new Tile { Row = 1, Column = 2, ImageFileFullPath = Path.Combine(folder, name) };
        }

        // Both saved images are given as tile (1,2), the centre's right neighbour, and the flat
        // one is all zeros.
        var (flatTile, weakTile, centre) = (Save("flat.tif", new RawImage(200, 200, 8)), Save("weak.tif", weak), tileSet.Tiles.TileAt(1, 1));
        var aligner = new BorderOverlapAligner(null, new TileImageFactory(1 << 20)) { TypeOfImageData = BorderOverlapAligner.TypeOfImageDataType.Fluorescent };
        Assert.Null(aligner.Align(tileSet, centre, flatTile));
        var score = aligner.Align(tileSet, centre, weakTile).Score;
        // With the Fluorescent preset the blended tile registers with a score between 0.6 and 0.8,
        // while the flat one gives null.
        Assert.InRange(score, 0.6, 0.8);

        aligner.TypeOfImageData = BorderOverlapAligner.TypeOfImageDataType.Brightfield;
        // The Brightfield preset rejects that same tile until a threshold of 0.5 is set, and even
        // then a flat overlap gives no registration.
        Assert.Null(aligner.Align(tileSet, centre, weakTile));
        aligner.SetScoreThreshold(0.5);
        Assert.NotNull(aligner.Align(tileSet, centre, weakTile));
        Assert.Null(aligner.Align(tileSet, centre, flatTile));
    }

    [Fact]
    public void Registers16BitTiles()
    {
        var tileSet = Grid(out var positions, 16);
        var aligner = new BorderOverlapAligner(null, new TileImageFactory(1 << 20));

        // Checks the centre's bottom and left neighbours, from 16-bit tiles.
        AssertOffset(positions, aligner.Align(tileSet, tileSet.Tiles.TileAt(1, 1), tileSet.Tiles.TileAt(2, 1)));
        AssertOffset(positions, aligner.Align(tileSet, tileSet.Tiles.TileAt(1, 1), tileSet.Tiles.TileAt(1, 0)));
    }

    [Fact]
    public void AbortStopsTheRegistrationAtItsNextNeighbour()
    {
        var tileSet = Grid(out _);
        var manager = new StitchManager { Registration = new BorderOverlapAligner(null, new TileImageFactory(1 << 20)), TileSet = tileSet };
        manager.ProgressChanged += (_, e) =>
        {
            // The first progress above zero aborts the manager from inside the handler, and one
            // registration is all that is kept.
            if (e.ProgressPercentage > 0)
            {
                manager.Abort();
            }
        };

        var results = manager.AlignSingleTile(tileSet.Tiles.TileAt(1, 1), All);

        Assert.True(manager.Aborted);
        Assert.Equal(StitchManagerState.Aborted, manager.State);
        Assert.Equal(Result.Failed, results.ExecutionResult);
        Assert.Single(manager.TileRegistrations);

        // a later operation of the same manager runs whole
        results = manager.AlignSingleTile(tileSet.Tiles.TileAt(1, 1), [AdjacentPosition.Top]);
        // The abort doesn't carry over: a new one-neighbour operation succeeds and the count
        // reaches 2.
        Assert.Equal((Result.Success, 2), (results.ExecutionResult, manager.TileRegistrations.Count));

        // an abort before a manager's first operation (as while StitchImages recalculates positions) stops it
        var early = new StitchManager { Registration = manager.Registration, TileSet = tileSet };
        early.Abort();
        early.AlignSingleTile(tileSet.Tiles.TileAt(1, 1), All);
        // An abort set before any operation stops the first one, which adds no registrations.
        Assert.Equal((StitchManagerState.Aborted, 0), (early.State, early.TileRegistrations.Count));
    }

    // 3 x 3 tiles of 200 px with 20 % overlap, each up to 4 px off its grid place.
    private static TileSet Grid(out Point[,] positions, int bitsPerPixel = 8, string extension = ".tif")
    {
        positions = TestImages.JitteredGrid(3, 3, new Size(160, 160), 4, 10, 3);
        return TestImages.CutTiles(TestImages.Texture(540, 540, 7, bitsPerPixel), positions, new Size(200, 200), 0.2, TestImages.NewFolder(), extension);
    }

    private static void AssertOffset(Point[,] positions, TileRegistration registration)
    {
        Point tile = positions[registration.Row, registration.Column], neighbor = positions[registration.NeighborRow, registration.NeighborColumn];
        Assert.InRange(registration.Offset.X - (neighbor.X - tile.X), -1, 1);
        Assert.InRange(registration.Offset.Y - (neighbor.Y - tile.Y), -1, 1);
        Assert.True(registration.Score > 0.9, registration.ToString());
    }
}
