using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.ServiceInterfaces;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Service.Tests;

/// <summary>Tests that host the service share its one address: they run one at a time.</summary>
[CollectionDefinition("service", DisableParallelization = true)]
public class ServiceCollection
{
}

/// <summary>The service hosted as Program does, on a thread, and a duplex client of it.</summary>
public sealed class HostedService : IDisposable
{
    private readonly Thread thread;
    private readonly DuplexChannelFactory<IStitchingService> factory;

    public HostedService()
    {
        // The host runs on a background thread, so a host that does not end cannot keep the test
        // process alive.
        this.thread = new Thread(() => Program.Main()) { IsBackground = true };
        this.thread.Start();
        // The Callback initializer has already run, so the instance context gets the recorder.
        this.factory = new DuplexChannelFactory<IStitchingService>(
            new InstanceContext(this.Callback), new NetTcpBinding(SecurityMode.None),
            new EndpointAddress(System.Configuration.ConfigurationManager.AppSettings["ServiceAddress"]));
        // The host is started on another thread: try up to 50 times at 200 ms intervals, about 10
        // s in all. The 51st failure is thrown to the test.
        for (int i = 0; ; i++)
        {
            try
            {
                // Each attempt creates a new channel, because a channel whose call failed is
                // faulted and cannot be used again.
                this.Client = this.factory.CreateChannel();
                this.Client.Ping();
                return;
            }
            catch (Exception) when (i < 50)
            {
                Thread.Sleep(200);
            }
        }
    }

    public IStitchingService Client { get; private set; }

    public CallbackRecorder Callback { get; } = new CallbackRecorder();

    /// <summary>Whether Program.Main returned within the time.</summary>
    public bool Ended(TimeSpan timeout) => this.thread.Join(timeout);

    public void Dispose()
    {
        try
        {
            // The host may already have ended, for example after a test's own Quit, so a
            // communication failure here is ignored.
            this.Client.Quit();
        }
        catch (CommunicationException)
        {
        }

        // The wait for the host is bounded; the factory is then aborted rather than closed, so
        // Dispose never blocks on it.
        this.thread.Join(TimeSpan.FromSeconds(10));
        this.factory.Abort();
    }
}

/// <summary>Records what the service calls back.</summary>
[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
public class CallbackRecorder : IStitchingServiceCallback
{
    /// <summary>
    /// Every kind of completion goes into this one queue, in the order it arrives.
    /// </summary>
    private readonly BlockingCollection<object> completions = new BlockingCollection<object>();

    public ConcurrentQueue<(int Percentage, string Status)> Progress { get; } = new ConcurrentQueue<(int, string)>();

    public ConcurrentQueue<(StitchManagerState State, string Error, string Status)> States { get; } = new ConcurrentQueue<(StitchManagerState, string, string)>();

    /// <summary>The next completion, which must be a T.</summary>
    public T Next<T>()
    {
        // Each completion gets 60 s; a missing or mistyped completion fails the test.
        Assert.True(this.completions.TryTake(out var result, TimeSpan.FromSeconds(60)), "no completion within 60 s");
        return Assert.IsType<T>(result);
    }

    public void ProgressChanged(int progressPercentage, string status) => this.Progress.Enqueue((progressPercentage, status));

    public void StateChanged(StitchManagerState state, string lastExceptionMessage, string statusMessage) => this.States.Enqueue((state, lastExceptionMessage, statusMessage));

    public void RegistrationCompleted(ImageRegistrationResults results) => this.completions.Add(results);

    public void PositionCalculationCompleted(PositioningResults results) => this.completions.Add(results);

    public void OptimizationCompleted(OptimizationResults results) => this.completions.Add(results);

    public void StitchingCompleted(ImageStitchingResults results) => this.completions.Add(results);
}

/// <summary>Generated images and tile sets cut out of them.</summary>
public static class TestImages
{
    /// <summary>A new empty folder.</summary>
    public static string NewFolder()
    {
        // A new GUID per call gives every test its own folder, so file names never collide between
        // tests.
        var folder = Path.Combine(Path.GetTempPath(), "stitching-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A smooth random texture: a sum of blobs of several sizes, scaled to the depth's range.</summary>
    public static RawImage Texture(int width, int height, int seed, int bitsPerPixel = 8)
    {
        var random = new Random(seed);
        var sum = new double[width * height];
        // There is one blob per 150 pixels; for example, a 540 × 540 texture gets 1944 blobs.
        for (int blob = 0; blob < width * height / 150; blob++)
        {
            // Weights lie in [-0.3, 0.7), so blobs can both darken and brighten.
            double cx = random.NextDouble() * width, cy = random.NextDouble() * height, radius = 2 + (random.NextDouble() * 10), weight = random.NextDouble() - 0.3;
            // Each blob is summed only within 3 radii of its centre and clipped to the image.
            for (int y = Math.Max(0, (int)(cy - (3 * radius))); y < Math.Min(height, cy + (3 * radius)); y++)
            {
                for (int x = Math.Max(0, (int)(cx - (3 * radius))); x < Math.Min(width, cx + (3 * radius)); x++)
                {
                    sum[(y * width) + x] += weight * Math.Exp(-(((x - cx) * (x - cx)) + ((y - cy) * (y - cy))) / (2 * radius * radius));
                }
            }
        }

        double min = double.MaxValue, max = double.MinValue;
        foreach (var v in sum)
        {
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }

        var image = new RawImage(width, height, bitsPerPixel);
        for (int i = 0; i < sum.Length; i++)
        {
            // The sum is scaled so that its minimum maps to 0 and its maximum to 90 % of the
            // depth's maximum.
            image.Pixels[i] = (ushort)Math.Round((sum[i] - min) / (max - min) * (0.9 * image.MaxValue));
        }

        return image;
    }

    /// <summary>
    /// Cuts rows x columns tiles of the tile size out of the source, tile (r, c) at positions[r, c],
    /// writes them as "tile_r_c" + extension into the folder, and returns their tile set
    /// (UnalignedPosition: the nominal grid place, Position left empty).
    /// </summary>
    public static TileSet CutTiles(RawImage source, Point[,] positions, Size tileSize, double overlap, string folder, string extension = ".tif")
    {
        var tileSet = new TileSet { TileWidth = tileSize.Width, TileHeight = tileSize.Height, Overlap = overlap };
        for (int row = 0; row < positions.GetLength(0); row++)
        {
            for (int column = 0; column < positions.GetLength(1); column++)
            {
                var path = Path.Combine(folder, $"tile_{row}_{column}{extension}");
                ImageFileWriter.Save(path, ImageUtilities.CopySubImage(source, new Rectangle(positions[row, column], tileSize)));
                tileSet.Tiles.Add(new Tile { Row = row, Column = column, ImageFileFullPath = path });
                // The nominal place uses the overlap. For example, column 1 of 200 px at 0.2
                // overlap is at x = 160.
                tileSet.Tiles[tileSet.Tiles.Count - 1].PositioningDetails.UnalignedPosition = new Point(
                    (int)Math.Round(column * tileSize.Width * (1 - overlap)), (int)Math.Round(row * tileSize.Height * (1 - overlap)));
            }
        }

        return tileSet;
    }

    /// <summary>Grid positions with the given step, each moved by a pseudo-random amount of up to jitter pixels, all within the margin.</summary>
    public static Point[,] JitteredGrid(int rows, int columns, Size step, int jitter, int margin, int seed)
    {
        var random = new Random(seed);
        var positions = new Point[rows, columns];
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // Random.Next excludes its upper bound, so jitter + 1 allows offsets from -jitter
                // to +jitter. With a fixed seed, every position is drawn the same way on every
                // run.
                positions[row, column] = new Point(margin + (column * step.Width) + random.Next(-jitter, jitter + 1), margin + (row * step.Height) + random.Next(-jitter, jitter + 1));
            }
        }

        return positions;
    }
}
