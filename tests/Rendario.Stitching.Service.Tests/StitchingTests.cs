/*
 * Cuts a 370 × 320 texture into a jittered 3 × 3 grid of 128 × 112 tiles with known positions and
 * stitches them as StitchImages does. Stitch picks the simple or gradual blender from the options,
 * sets its canvas and runs StitchManager.StitchTiles. Results are read back as raw images and
 * compared with the source, with each other, or with values derived from uniform tiles. Saving,
 * resolution and histograms go through the service's non-public methods by reflection, via Call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using Maps.Common.ImageAnalysis;
using Maps.Common.LargeImage;
using Microsoft.Extensions.Logging.Abstractions;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Algorithms.Blending;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Types;
using Xunit;

namespace Rendario.Stitching.Service.Tests;

/// <summary>Stitching as StitchImages drives it, on tiles cut out of one image, and its rules.</summary>
public class StitchingTests
{
    /// <summary>
    /// At a grid step of 110 × 95, these tiles overlap by 18 and 17 px before jitter.
    /// </summary>
    private static readonly Size TileSize = new Size(128, 112);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and tile set.
    /// </summary>
    private readonly string folder = TestImages.NewFolder();
    private readonly RawImage source = TestImages.Texture(370, 320, 1);
    private readonly Point[,] positions = TestImages.JitteredGrid(3, 3, new Size(110, 95), 4, 10, 2);
    private readonly TileSet tileSet;

    public StitchingTests()
    {
        this.tileSet = TestImages.CutTiles(this.source, this.positions, TileSize, 0.15, this.folder);
        // The tiles get their true positions directly, so stitching needs no positioning step.
        this.tileSet.Tiles.ForEach(t => t.PositioningDetails.Position = this.positions[t.Row, t.Column]);
    }

    [Fact]
    public void StitchesTheTileSetIntoOneImageAsStitchImagesDoes()
    {
        var manager = this.Stitch();
        var image = Raw(manager);
        var tiles = this.tileSet.Tiles.Select(t => new Rectangle(t.PositioningDetails.Position, TileSize)).ToList();
        var bounds = tiles.Aggregate(Rectangle.Union);
        // Maps a flat montage index to source coordinates: with bounds at (2, 3) and a width of
        // 360, index 361 is (3, 4).
        Point At(int i) => new Point((i % bounds.Width) + bounds.X, (i / bounds.Width) + bounds.Y);
        Assert.Equal(bounds.Size, image.Size);
        // Every pixel covered by some tile must equal the source there; pixels no tile covers are
        // not checked.
        Assert.True(Enumerable.Range(0, image.Pixels.Length).All(i => image.Pixels[i] == this.source[At(i).X, At(i).Y] || !tiles.Any(t => t.Contains(At(i)))));
        // The tiles are exact cuts of one source, so the gradual blend may differ from the simple
        // result by at most 1.
        Assert.True(image.Pixels.Zip(Raw(this.Stitch(new() { EnableBlending = true })).Pixels, (a, b) => Math.Abs(a - b)).Max() <= 1);

        var path = Save(manager.Montage, this.In("stitched.tif"));
        var pixelSize = new Quantity(0.5e-6, Unit.Meter);
        Call("UpdateTiffDPI", path, new Point<Quantity>(pixelSize, pixelSize));
        using (var tiff = Tiff.Open(path, "r"))
        {
            // 0.5 µm pixels come to about 0.0254 / 0.5e-6 = 50800 per inch, and the test pins the
            // stored Y resolution at 50799.
            Assert.Equal(50799, tiff.GetField(TiffTag.YRESOLUTION)[0].ToInt());
            Assert.Equal(image.Pixels, ImageFileReader.ReadTiffPage(tiff).Pixels);
        }

        // aborted at the first band's progress: the other bands are not written
        var aborted = this.Stitch(null, prepare: m => m.ProgressChanged += (s, e) => m.Abort());
        Assert.Equal(StitchManagerState.Aborted, aborted.State);
        // Only the montage's last row is checked, and it must still be all zero.
        Assert.True(Raw(aborted).Pixels.Skip(image.Pixels.Length - image.Size.Width).All(v => v == 0));

        // tile size unset: the images' size, as the aligner takes it
        this.tileSet.TileWidth = this.tileSet.TileHeight = 0;
        Assert.Equal(image.Pixels, Raw(this.Stitch()).Pixels);
    }

    [Fact]
    public void GradualBlendingRampsAcrossOverlapsIgnoresTileBordersAndBlendsCorners()
    {
        var (tiles, blending) = (this.UniformTiles(true), new StitchingOptions { EnableBlending = true });
        RawImage Blend(Action<EnhancedGradualBlender> change) => Raw(this.Stitch(blending, tiles: tiles, prepare: m => change((EnhancedGradualBlender)m.Stitching)));
        var (all, twoAtCorners) = (Blend(b => { }), Blend(b => b.EnableCornerTilesBlending = false));
        var simple = Raw(this.Stitch(null, tiles: tiles));
        // Tile 0 spans x 0–59 and tile 1 starts at x 40, so x 58 is tile 0 (40), x 59 is its
        // bright border (255), and x 60 is tile 1 alone (80).
        Assert.Equal(new ushort[] { 40, 255, 80 }, new[] { simple[58, 15], simple[59, 15], simple[60, 15] }); // first tile on top: a seam

        // a row across the upper tiles' overlap (40, 80), outermost pixels left out: a ramp, bright borders ignored
        int[] Row(RawImage image) => Enumerable.Range(1, 98).Select(x => (int)image[x, 15]).ToArray();
        // Across x 40–59 the gradual blend must rise from 40 to 80 in steps of 0 to 3, without the
        // 255 border of tile 0 at x 59 showing.
        Assert.True(Row(all).Zip(Row(all).Skip(1), (a, b) => b - a).All(step => step is >= 0 and <= 3) && Row(all).Min() == 40 && Row(all).Max() == 80);
        // Without artifact reduction, some of the 255 borders show through in that row.
        Assert.True(Row(Blend(b => b.EnableArtifactReduction = false)).Max() > 80);
        var differing = Enumerable.Range(0, all.Pixels.Length).Where(i => all.Pixels[i] != twoAtCorners.Pixels[i]).ToList();
        // Switching corner blending off changes only x 40–59, y 30–49, where all four tiles
        // overlap; index i is (i % 100, i / 100) on the 100-wide canvas.
        Assert.True(differing.Any() && differing.All(i => new Rectangle(40, 30, 20, 20).Contains(i % 100, i / 100)));
    }

    [Fact]
    public void EachCanvasSavesItsFile()
    {
        var raw = Raw(this.Stitch());
        var saved = this.StitchStreamedAndSave();
        // Saving the streamed canvas renames its file to include the width and height and leaves
        // no streamed.tif behind.
        Assert.Equal((this.In($"streamed_{raw.Size.Width}x{raw.Size.Height}.tif"), false), (saved, File.Exists(this.In("streamed.tif"))));
        Assert.Equal(raw.Pixels, ImageFileReader.Load(saved).Pixels);

        var pyramidFolder = this.In("pyramid");
        var pyramid = this.Stitch(null, new LargePyramidImageFactory(pyramidFolder, PixelFormat.Format8bppIndexed, true)).Montage;
        Assert.Equal(pyramidFolder, Save(pyramid, pyramidFolder));
        Assert.Equal(raw.Pixels, pyramid.GetImageData(0, 0, pyramid.Width, pyramid.Height).Pixels);
        // Pyramid level 1 halves each side, rounding up.
        Assert.Equal(new Size((raw.Size.Width + 1) / 2, (raw.Size.Height + 1) / 2), ImageFileReader.Load(Path.Combine(pyramidFolder, "1", "0_0.tif")).Size);
        var definition = XElement.Load(Path.Combine(pyramidFolder, "pyramid.xml"));
        // The pixel size in pyramid.xml comes from the default PixelWidth of 5e-7 that Save
        // passes.
        Assert.Equal(("2", "5E-07"), ((string)definition.Attribute("Levels"), (string)definition.Element("PixelSize").Attribute("Width")));
    }

    [Fact]
    public void CroppingKeepsOnlyCoveredPixelsAndCustomSizeSetsTheCanvas()
    {
        var (p, i) = (this.positions, Enumerable.Range(0, 3));
        // This is the area every tile covers: the left edge is the largest X of column 0 and the
        // top the largest Y of row 0, while the right and bottom edges are the smallest far edges
        // of column 2 and row 2.
        var covered = Rectangle.FromLTRB(i.Max(r => p[r, 0].X), i.Max(c => p[0, c].Y), i.Min(r => p[r, 2].X) + TileSize.Width, i.Min(c => p[2, c].Y) + TileSize.Height);
        Assert.Equal(ImageUtilities.CopySubImage(this.source, covered).Pixels, Raw(this.Stitch(new() { EnableCropping = true })).Pixels);

        var custom = Raw(this.Stitch(new() { CustomSize = new Size(200, 150) }));
        Assert.Equal(new Size(200, 150), custom.Size);
        // The custom size keeps the top-left 200 × 150 pixels of the normal montage.
        Assert.Equal(ImageUtilities.CopySubImage(Raw(this.Stitch()), new Rectangle(0, 0, 200, 150)).Pixels, custom.Pixels);
    }

    [Fact]
    public void NormalizeBrightnessBringsTheTilesToOneMean()
    {
        // Without normalisation the four tiles keep their four values: 40, 80, 120 and 160.
        Assert.Equal(4, Raw(this.Stitch(null, tiles: this.UniformTiles(false))).Pixels.Distinct().Count());
        // With normalisation every pixel becomes 40.
        Assert.All(Raw(this.Stitch(new() { NormalizeBrightness = true }, tiles: this.UniformTiles(false))).Pixels, v => Assert.Equal(40, v));
    }

    [Fact]
    public void ImagePixelWidthSavesAPreviewOfThatWidth()
    {
        var options = new StitchingOptions { ImagePixelWidth = 100 };
        var raw = this.Stitch().Montage;
        // The height scales with the width, rounded up; for example, a 360 × 310 montage gives
        // ceil(100 × 310 / 360) = 87.
        var height = (int)Math.Ceiling(100.0 * raw.Height / raw.Width);
        Assert.Equal(new Size(100, height), ImageFileReader.Load(Save(raw, this.In("preview.png"), options)).Size);

        // The reduced width also sets the new name of the streamed file.
        Assert.Equal((this.In($"streamed_100x{height}.tif"), false), (this.StitchStreamedAndSave(options), File.Exists(this.In("streamed.tif"))));
    }

    [Fact]
    public void ScaleBarIsDrawnAtTheBottomRight()
    {
        var options = new StitchingOptions { EnableScaleBar = true, PixelWidth = 1e-6 };
        var image = ImageFileReader.Load(Save(this.Stitch().Montage, this.In("scalebar.png"), options));
        var properties = ScalebarCalculator.CalculateScalebarProperties(image.Size, 1e-6);
        var (area, bar) = (properties.BackgroundRect, properties.BarLine);
        // At 1 µm a pixel, the label reads 70 µm and the background ends at the image's
        // bottom-right corner.
        Assert.Equal(("70 µm", new Point(image.Size)), (properties.Label, area.Location + area.Size));
        // The line length plus the stroke width is 70 px, that is, 70 µm.
        Assert.Equal(70, bar[1].X - bar[0].X + properties.StrokeWidth);
        // The bar's pixels along its row are white.
        Assert.True(Enumerable.Range(bar[0].X, bar[1].X - bar[0].X).All(x => image[x, bar[0].Y] == 255));
    }

    [Fact]
    public void HistogramCountsEveryPixelAndReadsBackEqual()
    {
        // the streamed canvas, after SaveLargeImage has closed and renamed its file and its resolution is set, as in StitchImages
        var pixels = Raw(this.Stitch()).Pixels;
        var montage = this.Stitch(null, new LargeStreamImageFactory(new FileStream(this.In("s.tif"), FileMode.CreateNew))).Montage;
        var pixelSize = new Quantity(0.5e-6, Unit.Meter);
        Call("UpdateTiffDPI", Save(montage, this.In("s.tif")), new Point<Quantity>(pixelSize, pixelSize));
        // There are 65536 bins with a maximum intensity of 255, so value 100 falls in bin 100 ×
        // 65535 / 255 = 25700.
        var histogram = new Histogram(ushort.MaxValue + 1) { MaxPixelIntensity = 255 };
        bool finished = false;
        using var calculator = new LargeImageHistogramCalculator();
        calculator.Initialize(montage, histogram);
        calculator.Finished += (s, e) => finished = true;
        calculator.Run();

        // Every montage pixel is counted exactly once.
        Assert.True(finished && histogram.NumValues == pixels.Length && histogram.Bins.Sum() == pixels.Length);
        Assert.Equal((pixels.Min(), pixels.Max(), pixels.LongCount(v => v == 100)), (histogram.PixelMin, histogram.PixelMax, histogram.Bins[100 * 65535 / 255]));
        // After a write to XML and a read back, the bins and the min and max must be unchanged.
        histogram.WriteToFile(this.In("histogram.xml"));
        var back = Histogram.ReadFromFile(this.In("histogram.xml"));
        Assert.Equal(histogram.Bins, back.Bins);
        Assert.Equal((histogram.PixelMin, histogram.PixelMax), (back.PixelMin, back.PixelMax));

        // 256 bins over 0..65535 (257 intensities each), counts at 25700 and 51400: the max stays a bin above the min
        var wide = new Histogram(Enumerable.Range(0, 256).Select(i => i is 100 or 200 ? 10L : 0).ToArray(), 0, 65535, 0, 0);
        // Bin 101 starts at 101 × 257 = 25957, the value GetPixelMax gives with 60.
        Assert.Equal((25700, 51400, 25957), (wide.GetPixelMin(10), wide.GetPixelMax(10, 10), wide.GetPixelMax(60, 10)));
    }

    [Fact]
    public void EachChannelIsStitchedFromItsOwnImagesThroughApplyCover()
    {
        // channel 2: the inverted source, with an image for every tile but (0, 0)
        var inverted = new RawImage(this.source.Descriptor.Width, this.source.Descriptor.Height, 8);
        // Each inverted pixel is 255 minus the source pixel; for example, 30 becomes 225.
        Enumerable.Range(0, inverted.Pixels.Length).ToList().ForEach(i => inverted.Pixels[i] = (ushort)(255 - this.source.Pixels[i]));
        var cover = new TileSetImageCover();
        cover.AddRange(TestImages.CutTiles(inverted, this.positions, TileSize, 0.15, TestImages.NewFolder()).Tiles.Skip(1));
        // Positions are cleared before ApplyCover, so any positions the channel holds later must
        // come from the calculation that follows.
        this.tileSet.Tiles.ForEach(t => t.PositioningDetails.Position = Point.Empty);
        var channel = this.tileSet.ApplyCover(cover);
        // An empty cover gives a channel with no tiles.
        Assert.Equal(0, this.tileSet.ApplyCover(new TileSetImageCover()).Count);

        // positions calculated afterwards on the tile set (as for channel 0) hold for the channel
        var positions = new Algorithms.Positioning.Factories.MultiPassPositionCalculatorFactory().Create(this.tileSet, []);
        this.tileSet.Tiles.ForEach(t => t.PositioningDetails.UnalignedPosition = this.positions[t.Row, t.Column]);
        // Positions are calculated from the true places with no registrations.
        positions.CalculateAllPositions();

        var image = Raw(this.Stitch(null, tiles: channel));
        var bounds = channel.Tiles.Select(t => new Rectangle(t.PositioningDetails.Position, TileSize)).Aggregate(Rectangle.Union);
        // With (0,0) gone, the bounds are those of the eight remaining tiles.
        Assert.Equal((8, bounds.Size), (channel.Count, image.Size));
        // Tile (2,2)'s area in the channel montage, shifted by the origin of the bounds, must
        // equal the inverted source there.
        Assert.Equal(ImageUtilities.CopySubImage(inverted, new Rectangle(this.positions[2, 2], TileSize)).Pixels, ImageUtilities.CopySubImage(image, new Rectangle(this.positions[2, 2] - (Size)bounds.Location, TileSize)).Pixels);
    }

    private string In(string name) => Path.Combine(this.folder, name);

    /// <summary>
    /// The default raw canvas keeps its image as a RawImage, which this cast reads.
    /// </summary>
    private static RawImage Raw(StitchManager manager) => (RawImage)manager.Montage.GetUnderlyingObject();

    /// <summary>
    /// When no options are given, they default to a 0.5 µm PixelWidth.
    /// </summary>
    private static string Save(ILargeImage image, string path, StitchingOptions options = null) =>
        (string)Call("SaveLargeImage", image, path, options ?? new() { PixelWidth = 5e-7 }, null);

    private static object Call(string name, params object[] args)
    {
        // Looks up a non-public method on StitchingServiceInternal by name, whether static or
        // instance.
        var method = typeof(StitchingServiceInternal).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        var ssi = new StitchingServiceInternal(new(), new(), new(), new(), new(), new(), new(NullLogger<ActivityWatch>.Instance), NullLogger<StitchingServiceInternal>.Instance, new());
        // Instance methods run on a service built from freshly constructed arguments and null
        // loggers, and static ones get a null target.
        return method.Invoke(method.IsStatic ? null : ssi, args);
    }

    private string StitchStreamedAndSave(StitchingOptions options = null)
    {
        var path = this.In("streamed.tif");
        // CreateNew throws if streamed.tif already exists; Save's rename removes it, so a later
        // call can create it again.
        return Save(this.Stitch(null, new LargeStreamImageFactory(new FileStream(path, FileMode.CreateNew))).Montage, path, options);
    }

    private StitchManager Stitch(StitchingOptions options = null, ILargeImageFactory canvas = null, TileSet tiles = null, Action<StitchManager> prepare = null)
    {
        options ??= new StitchingOptions();
        var manager = new StitchManagerFactory().Create();
        var gradual = new EnhancedGradualBlenderFactory().Create(options.CustomSize);
        // All gradual-blender features start on, and tests switch them off through prepare.
        gradual.EnableBlending = gradual.EnableArtifactReduction = gradual.EnableCornerTilesBlending = true;
        var simple = new SimpleBlenderFactory().Create(options.CustomSize);
        // The inverse tile order leaves the first tile on top.
        simple.UseInversedTileStitchOrder = true;
        TileSetBlender blender = options.EnableBlending ? gradual : simple;
        blender.TileImageProvider = new TileImageFactory(1 << 20) { UseCache = false };
        blender.CanvasProvider = canvas ?? new LargeRawImageFactory();
        blender.EnableCropping = options.EnableCropping;
        blender.NormalizeBrightness = options.NormalizeBrightness;
        manager.TileSet = tiles ?? this.tileSet;
        manager.Stitching = blender;
        // prepare runs after the blender is set and before StitchTiles, so tests can attach events
        // or change the blender.
        prepare?.Invoke(manager);
        manager.StitchTiles();
        // Every stitch must end in a state other than Error.
        Assert.NotEqual(StitchManagerState.Error, manager.State);
        return manager;
    }

    // 2 x 2 tiles of 60 x 50 overlapping by 20, of 40, 80, 120, 160; outermost pixels 255 with brightBorders
    private TileSet UniformTiles(bool brightBorders)
    {
        var tiles = new TileSet { TileWidth = 60, TileHeight = 50 };
        for (int i = 0; i < 4; i++)
        {
            var image = new RawImage(60, 50, 8);
            // p % 60 % 59 == 0 picks columns 0 and 59, and p / 60 % 49 == 0 picks rows 0 and 49;
            // every other pixel gets 40 × (i + 1).
            Enumerable.Range(0, 3000).ToList().ForEach(p => image.Pixels[p] = (ushort)(brightBorders && (p % 60 % 59 == 0 || p / 60 % 49 == 0) ? 255 : 40 * (i + 1)));

            var tile = new Tile { Row = i / 2, Column = i % 2, ImageFileFullPath = this.In($"u{i}.tif") };
            // The tiles start 40 px and 30 px apart, so neighbours overlap by 20 px both across
            // and down.
            tile.PositioningDetails.Position = new Point(40 * tile.Column, 30 * tile.Row);
            ImageFileWriter.Save(tile.ImageFileFullPath, image);
            tiles.Tiles.Add(tile);
        }

        return tiles;
    }
}
