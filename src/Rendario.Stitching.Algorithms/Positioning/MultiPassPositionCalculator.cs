using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Positioning;

/// <summary>
/// Calculates the positions of all tiles from their registrations, in several passes:
/// a least-squares fit over the registrations (weighted by score), then, unless <see cref="SinglePass"/>,
/// the registration that disagrees most with it is dropped and the fit made again, until none is off by more than
/// a few pixels.
/// </summary>
public class MultiPassPositionCalculator
{
    // How far (pixels) a registration may disagree with the positions before it is dropped.
    private const double MaxDisagreement = 3;

    // Weight of the pull of each tile toward its initial position: places tiles and groups of tiles not linked to the
    // first tile, without bending the fit of linked ones.
    private const double Pull = 1e-6;

    /// <summary>The tile set whose positions are calculated.</summary>
    public TileSet TileSet { get; set; }

    /// <summary>The registrations of the tile set.</summary>
    public TileRegistrationCollection TileRegistrations { get; set; }

    /// <summary>Make one pass over the registrations as they are.</summary>
    public bool SinglePass { get; set; }

    /// <summary>Writes the position of each tile, the first tile staying at its initial position.</summary>
    public void CalculateAllPositions()
    {
        var tiles = this.TileSet.Tiles;
        var index = tiles.Select((t, i) => (t, i)).ToDictionary(p => (p.t.Row, p.t.Column), p => p.i);
        var links = this.TileRegistrations.Select(r => (r, t: index[(r.Row, r.Column)], n: index[(r.NeighborRow, r.NeighborColumn)])).ToList();
        while (true)
        {
            var (x, y) = Solve(tiles, links);
            for (int i = 0; i < tiles.Count; i++)
            {
                tiles[i].PositioningDetails.Position = new Point((int)Math.Round(x[i]), (int)Math.Round(y[i]));
            }

            if (this.SinglePass || links.Count == 0)
            {
                return;
            }

            var (disagreement, worst) = links.Select(l => (Math.Sqrt(
                Math.Pow(x[l.n] - x[l.t] - l.r.Offset.X, 2) + Math.Pow(y[l.n] - y[l.t] - l.r.Offset.Y, 2)), l)).OrderByDescending(d => d.Item1).First();
            if (disagreement <= MaxDisagreement)
            {
                return;
            }

            links.Remove(worst);
        }
    }

    // The normal equations of the weighted fit, x and y sharing one matrix; the first tile's row holds it in place.
    private static (double[] X, double[] Y) Solve(TileCollection tiles, List<(TileRegistration r, int t, int n)> links)
    {
        int count = tiles.Count;
        var a = new double[count, count];
        double[] x = new double[count], y = new double[count];
        foreach (var (r, t, n) in links)
        {
            a[t, t] += r.Score;
            a[n, n] += r.Score;
            a[t, n] -= r.Score;
            a[n, t] -= r.Score;
            x[n] += r.Score * r.Offset.X;
            x[t] -= r.Score * r.Offset.X;
            y[n] += r.Score * r.Offset.Y;
            y[t] -= r.Score * r.Offset.Y;
        }

        for (int i = 0; i < count; i++)
        {
            double weight = Pull;
            if (i == 0)
            {
                // The first tile is held firmly: its equation becomes "stays at its initial position".
                Array.Clear(a, 0, count);
                x[0] = y[0] = 0;
                weight = 1;
            }

            var initial = tiles[i].PositioningDetails.UnalignedPosition;
            a[i, i] += weight;
            x[i] += weight * initial.X;
            y[i] += weight * initial.Y;
        }

        // Gaussian elimination: with the first row fixed, the rest is symmetric positive definite and needs no pivoting.
        for (int k = 0; k < count; k++)
        {
            for (int i = k + 1; i < count; i++)
            {
                double f = a[i, k] / a[k, k];
                for (int j = k; j < count; j++)
                {
                    a[i, j] -= f * a[k, j];
                }

                x[i] -= f * x[k];
                y[i] -= f * y[k];
            }
        }

        for (int i = count - 1; i >= 0; i--)
        {
            for (int j = i + 1; j < count; j++)
            {
                x[i] -= a[i, j] * x[j];
                y[i] -= a[i, j] * y[j];
            }

            x[i] /= a[i, i];
            y[i] /= a[i, i];
        }

        return (x, y);
    }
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

    /// <summary>Places each tile whose UnalignedPosition is empty on the grid, from its row, column, the tile size and the overlap.</summary>
    public void UpdateInitialPositionsOnly()
    {
        foreach (var tile in this.TileSet.Tiles.Where(t => t.PositioningDetails.UnalignedPosition.IsEmpty))
        {
            tile.PositioningDetails.UnalignedPosition = new Point(
                (int)Math.Round(tile.Column * this.TileSet.TileWidth * (1 - this.TileSet.Overlap)),
                (int)Math.Round(tile.Row * this.TileSet.TileHeight * (1 - this.TileSet.Overlap)));
        }
    }
}
