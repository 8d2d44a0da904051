using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Maps.Common.LargeImage;
using Rendario.Imaging;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// Puts the tiles of a tile set at their positions into one canvas, written in bands of whole rows from top to bottom;
/// each tile is loaded once (the first once more when the tile size is unset) and kept only while the bands need it.
/// Subclasses decide how the tiles covering a pixel combine.
/// </summary>
public abstract class TileSetBlender
{
    /// <summary>
    /// Bands are 64 rows tall. A tile is loaded when the first band reaching its top starts, and it
    /// is dropped after the band below its bottom.
    /// </summary>
    private const int BandRows = 64;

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

    /// <summary>Bring the tiles to one mean brightness (that of the first tile loaded).</summary>
    public bool NormalizeBrightness { get; set; }

    /// <summary>
    /// Stitches the tiles; progress(percentage, status) returns false when the operation is aborted.
    /// </summary>
    public ILargeImage Blend(TileSet tileSet, Func<int, string, bool> progress)
    {
        // only the queue, then the active list, hold a tile: it is freed once the bands are past it
        var pending = new Queue<Placed>(this.Place(tileSet, out var size));
        var active = new List<Placed>();
        // Sized to the tile count, since no pixel has more covering tiles than that. Each pixel
        // reuses this one scratch array.
        var covers = new Cover[pending.Count];
        ILargeImage canvas = null;
        int bits = 0;
        double targetMean = 0;
        for (int top = 0; top < size.Height; top += BandRows)
        {
            int rows = Math.Min(BandRows, size.Height - top);
            // Relies on pending being sorted by Rect.Top, so the tiles reaching into this band are
            // always at the front of the queue.
            while (pending.Count > 0 && pending.Peek().Rect.Top < top + rows)
            {
                var next = pending.Dequeue();
                next.Image = this.TileImageProvider.GetTileImage(next.Tile);
                if (this.NormalizeBrightness)
                {
                    double mean = next.Image.Pixels.Average(v => (double)v);
                    // The first tile with a positive mean sets the target. A tile with mean 0
                    // keeps gain 1. Example: target 1000, tile mean 800 gives gain 1.25.
                    targetMean = targetMean > 0 ? targetMean : mean;
                    next.Gain = mean > 0 ? targetMean / mean : 1;
                }

                active.Add(next);
                bits = next.Image.Descriptor.BitsPerPixel;
                // The canvas is created once, with the bits per pixel of the first tile loaded.
                canvas ??= this.CanvasProvider.Create(size.Width, size.Height, bits);
            }

            // Rect.Bottom is exclusive, so a tile ending exactly at the band's top is no longer
            // needed.
            active.RemoveAll(p => p.Rect.Bottom <= top);
            var band = new RawImage(size.Width, rows, bits);
            for (int y = top; y < top + rows; y++)
            {
                this.BlendRow(band, y, top, active.Where(p => p.Rect.Top <= y && y < p.Rect.Bottom).ToList(), covers);
            }

            canvas.SetImageData(0, top, band);
            // Example: 200 of 1000 rows gives 20. When progress returns false, the loop stops and
            // the partly written canvas is returned.
            if (!progress(100 * (top + rows) / size.Height, $"Stitched {top + rows} of {size.Height} rows"))
            {
                break;
            }
        }

        // Null when size.Height is 0, because then no band runs.
        return canvas;
    }

    /// <summary>The value of a pixel from the tiles covering it (count &gt; 0 of covers).</summary>
    protected abstract double Combine(Cover[] covers, int count);

    /// <summary>The tiles from top to bottom, placed in the canvas of that size.</summary>
    private IEnumerable<Placed> Place(TileSet tileSet, out Size size)
    {
        // an unset tile width or height is the image's, as in the aligner
        var image = tileSet.TileWidth > 0 && tileSet.TileHeight > 0 ? null : this.TileImageProvider.GetTileImage(tileSet.Tiles.First(t => t != null));
        var tileSize = new Size(tileSet.TileWidth > 0 ? tileSet.TileWidth : image.Descriptor.Width, tileSet.TileHeight > 0 ? tileSet.TileHeight : image.Descriptor.Height);
        var placed = tileSet.Tiles.Where(t => t != null)
            .Select((t, i) => new Placed { Tile = t, Order = i, Rect = new Rectangle(t.PositioningDetails.Position, tileSize) })
            .ToList();
        // With no non-null tile, Aggregate throws InvalidOperationException.
        var covered = this.EnableCropping ? Covered(placed) : placed.Select(p => p.Rect).Aggregate(Rectangle.Union);
        // A custom size replaces the covered size. The origin is still the covered rectangle's
        // corner, and any columns outside the canvas are skipped in BlendRow.
        size = this.CustomSize ?? covered.Size;
        // Offset changes Rect in place only because Rect is a field of a class. Through a property
        // it would change a copy.
        placed.ForEach(p => p.Rect.Offset(-covered.X, -covered.Y));
        // Blend's queue depends on this order. OrderBy is stable, so tiles with the same top keep
        // their set order.
        return placed.OrderBy(p => p.Rect.Top).ToList();
    }

    private void BlendRow(RawImage band, int y, int top, List<Placed> inRow, Cover[] covers)
    {
        // Cuts are the x positions where the set of covering tiles can change, clipped to the
        // band. Example: tiles over [0,100) and [80,180) on a 180-wide band give cuts 0, 80, 100,
        // 180.
        var cuts = inRow.SelectMany(p => new[] { p.Rect.Left, p.Rect.Right }).Concat([0, band.Descriptor.Width])
            .Where(x => x >= 0 && x <= band.Descriptor.Width).Distinct().OrderBy(x => x).ToList();
        for (int s = 0; s + 1 < cuts.Count; s++)
        {
            var segment = inRow.Where(p => p.Rect.Left <= cuts[s] && cuts[s] < p.Rect.Right).ToList();
            // Spans with no covering tile leave their pixels untouched.
            for (int x = cuts[s]; x < cuts[s + 1] && segment.Count > 0; x++)
            {
                for (int i = 0; i < segment.Count; i++)
                {
                    var p = segment[i];
                    int lx = x - p.Rect.X, ly = y - p.Rect.Y;
                    // EdgeDistance is 0 on a tile's border pixel. Example: lx 2, ly 50 in a
                    // 100×100 tile gives 2.
                    covers[i] = new Cover
                    {
                        Value = p.Image[lx, ly] * p.Gain,
                        Order = p.Order,
                        EdgeDistance = Math.Min(Math.Min(lx, ly), Math.Min(p.Rect.Width - 1 - lx, p.Rect.Height - 1 - ly)),
                    };
                }

                band[x, y - top] = (ushort)Math.Min(band.MaxValue, Math.Round(this.Combine(covers, segment.Count)));
            }
        }
    }

    /// <summary>The largest rectangle inside the first and last tile of each row and column: only covered pixels.</summary>
    private static Rectangle Covered(List<Placed> placed)
    {
        // Taking the largest first-left, the smallest last-right, and likewise for tops and
        // bottoms keeps the rectangle inside every row's and column's end tiles.
        var rows = placed.GroupBy(p => p.Tile.Row).Select(r => r.OrderBy(p => p.Tile.Column).ToList()).ToList();
        var columns = placed.GroupBy(p => p.Tile.Column).Select(c => c.OrderBy(p => p.Tile.Row).ToList()).ToList();
        return Rectangle.FromLTRB(
            rows.Max(r => r[0].Rect.Left), columns.Max(c => c[0].Rect.Top), rows.Min(r => r[r.Count - 1].Rect.Right), columns.Min(c => c[c.Count - 1].Rect.Bottom));
    }

    /// <summary>One tile covering a pixel.</summary>
    protected struct Cover
    {
        /// <summary>The tile's value there, brightness normalised.</summary>
        public double Value;

        /// <summary>Place of the tile in the tile set.</summary>
        public int Order;

        /// <summary>Pixels from the pixel to the tile's nearest edge.</summary>
        public int EdgeDistance;

        /// <summary>Free for the subclass.</summary>
        public double Weight;
    }

    /// <summary>
    /// A class, so the Image, Gain and offset Rect set here are seen through both the queue and the
    /// active list.
    /// </summary>
    private sealed class Placed
    {
        public Tile Tile;
        public int Order;
        public Rectangle Rect;
        public RawImage Image;
        public double Gain = 1;
    }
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

    /// <inheritdoc/>
    protected override double Combine(Cover[] covers, int count)
    {
        var top = covers[0];
        for (int i = 1; i < count; i++)
        {
            // When false, a cover with equal or higher Order replaces top, so the last tile wins.
            // When true, only a lower Order replaces it, so the first tile wins.
            if (this.UseInversedTileStitchOrder == covers[i].Order < top.Order)
            {
                top = covers[i];
            }
        }

        return top.Value;
    }
}

/// <summary>
/// Blends across each overlap so no seam shows: each tile weighs by its distance to its nearest edge.
/// </summary>
public class EnhancedGradualBlender : TileSetBlender
{
    private const int ArtifactBorder = 3;

    private static readonly IComparer<Cover> ByWeight = Comparer<Cover>.Create((a, b) => b.Weight.CompareTo(a.Weight));

    /// <summary>With the canvas size, when given.</summary>
    public EnhancedGradualBlender(Size? customSize)
        : base(customSize)
    {
    }

    /// <summary>Blend across the overlaps; else each pixel comes from the tile whose edge is farthest.</summary>
    public bool EnableBlending { get; set; }

    /// <summary>Ignore a thin border of each tile, where cameras show edge artifacts, wherever another tile covers.</summary>
    public bool EnableArtifactReduction { get; set; }

    /// <summary>Blend all the tiles where more than two overlap; else only the two strongest.</summary>
    public bool EnableCornerTilesBlending { get; set; }

    /// <inheritdoc/>
    protected override double Combine(Cover[] covers, int count)
    {
        int border = this.EnableArtifactReduction ? ArtifactBorder : 0;
        for (int i = 0; i < count; i++)
        {
            int distance = covers[i].EdgeDistance - border;
            // Distance 0 weighs 1, so a tile's edge still counts. Inside the artifact border a
            // tile weighs 1e-6, never 0, so the sum of weights is never 0. Example: EdgeDistance
            // 10 with border 3 gives weight 8.
            covers[i].Weight = distance < 0 ? 1e-6 : distance + 1;
        }

        // Sorts only the first count entries, in descending weight, so the strongest covers come
        // first.
        Array.Sort(covers, 0, count, ByWeight);
        int blended = !this.EnableBlending ? 1 : this.EnableCornerTilesBlending ? count : Math.Min(2, count);
        double sum = 0, weights = 0;
        for (int i = 0; i < blended; i++)
        {
            sum += covers[i].Weight * covers[i].Value;
            weights += covers[i].Weight;
        }

        return sum / weights;
    }
}
