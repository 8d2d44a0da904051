using System;
using System.ComponentModel;
using Maps.Common.LargeImage;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Algorithms.Blending;
using Rendario.Stitching.Algorithms.Positioning;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms;

/// <summary>
/// State of a stitch manager.
/// </summary>
public enum StitchManagerState
{
    /// <summary>No operation has run.</summary>
    Waiting,

    /// <summary>An operation runs.</summary>
    Busy,

    /// <summary>The last operation ended.</summary>
    Done,

    /// <summary>The last operation was aborted.</summary>
    Aborted,

    /// <summary>The last operation failed; see LastException.</summary>
    Error
}

/// <summary>
/// Runs one operation over a tile set (registration, positioning or stitching) with the parts it is given,
/// reporting its progress and state, and stopping at its next step when aborted.
/// </summary>
public class StitchManager
{
    /// <summary>
    /// Volatile because Abort can be called from another thread while an operation reads this flag.
    /// </summary>
    private volatile bool aborted;

    /// <summary>Progress of the operation; UserState is the status text.</summary>
    public event ProgressChangedEventHandler ProgressChanged;

    /// <summary>State changed.</summary>
    public event EventHandler StateChanged;

    /// <summary>The aligner for registrations.</summary>
    public ITileSetAligner Registration { get; set; }

    /// <summary>The position calculator.</summary>
    public MultiPassPositionCalculator Optimizer { get; set; }

    /// <summary>The blender for stitching.</summary>
    public TileSetBlender Stitching { get; set; }

    /// <summary>The tile set.</summary>
    public TileSet TileSet { get; set; }

    /// <summary>The registrations of the tile set.</summary>
    public TileRegistrationCollection TileRegistrations { get; set; }

    /// <summary>The stitched image.</summary>
    public ILargeImage Montage { get; private set; }

    /// <summary>The state.</summary>
    public StitchManagerState State { get; private set; }

    /// <summary>The exception that failed the last operation.</summary>
    public Exception LastException { get; private set; }

    /// <summary>What the manager does or did last.</summary>
    public string StatusMessage { get; private set; }

    /// <summary>Whether the operation was aborted.</summary>
    public bool Aborted => this.aborted;

    /// <summary>Stops the running operation at its next step.</summary>
    public void Abort()
    {
        this.aborted = true;
    }

    /// <summary>Registers the tile against each of the given neighbours that exists.</summary>
    public TileSetWorkerResults AlignSingleTile(Tile tile, AdjacentPosition[] neighbors)
    {
        return this.Run("Registering " + tile, () =>
        {
            this.TileRegistrations ??= new TileRegistrationCollection();
            // The loop stops at the first neighbour after an abort. Example: 4 neighbours report
            // 0, 25, 50 and 75.
            for (int i = 0; i < neighbors.Length && this.ReportProgress(100 * i / neighbors.Length, $"Registering {tile} ({neighbors[i]})"); i++)
            {
                // Any value other than Left, Right or Top means the tile below.
                var (row, column) = neighbors[i] switch
                {
                    AdjacentPosition.Left => (tile.Row, tile.Column - 1),
                    AdjacentPosition.Right => (tile.Row, tile.Column + 1),
                    AdjacentPosition.Top => (tile.Row - 1, tile.Column),
                    _ => (tile.Row + 1, tile.Column),
                };
                var neighbor = this.TileSet.Tiles.TileAt(row, column);
                // A missing neighbour, or a null result from the aligner, adds no registration.
                var registration = neighbor == null ? null : this.Registration.Align(this.TileSet, tile, neighbor);
                if (registration != null)
                {
                    this.TileRegistrations.Set(registration);
                }
            }

            return 1;
        });
    }

    /// <summary>Calculates the tile positions from the registrations; fast makes a single pass.</summary>
    public TileSetWorkerResults OptimizePositions(bool fast)
    {
        return this.Run("Calculating positions", () =>
        {
            this.Optimizer.TileSet = this.TileSet;
            // An empty collection lets positions be calculated with no registrations. It is not
            // stored back into TileRegistrations.
            this.Optimizer.TileRegistrations = this.TileRegistrations ?? new TileRegistrationCollection();
            this.Optimizer.SinglePass = fast;
            this.Optimizer.CalculateAllPositions();
            return this.TileSet.Count;
        });
    }

    /// <summary>Stitches the tiles at their positions into <see cref="Montage"/>.</summary>
    public TileSetWorkerResults StitchTiles()
    {
        return this.Run("Stitching", () =>
        {
            this.Montage?.Dispose();
            this.Montage = this.Stitching.Blend(this.TileSet, this.ReportProgress);
            return this.TileSet.Count;
        });
    }

    private bool ReportProgress(int percentage, string status)
    {
        this.ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percentage, status));
        return !this.aborted;
    }

    private TileSetWorkerResults Run(string status, Func<int> work)
    {
        var results = new TileSetWorkerResults();
        this.LastException = null;
        if (this.State == StitchManagerState.Aborted)
        {
            // the abort ended the last operation and is spent; one made before a new manager's first operation holds
            this.aborted = false;
        }

        this.SetState(StitchManagerState.Busy, status + "...");
        try
        {
            results.NumberOfProcessedTiles = work();
            // An aborted operation returns normally, so the abort is detected only here and the
            // operation is reported as failed.
            if (this.aborted)
            {
                results.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;
                results.ErrorMessage = "Aborted.";
                this.SetState(StitchManagerState.Aborted, status + ": aborted.");
            }
            else
            {
                this.ReportProgress(100, status + ": done.");
                this.SetState(StitchManagerState.Done, status + ": done.");
            }
        }
        catch (Exception e)
        {
            // The exception is kept and not rethrown. Callers see it in the results, LastException
            // and the Error state.
            this.LastException = e;
            results.Exception = e;
            results.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;
            this.SetState(StitchManagerState.Error, status + ": failed.");
        }

        return results;
    }

    private void SetState(StitchManagerState state, string statusMessage)
    {
        this.State = state;
        this.StatusMessage = statusMessage;
        // Raised only after State and StatusMessage are both updated, on the thread running the
        // operation.
        this.StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
