/*
 * Forwards each WCF call to the single StitchingServiceInternal given at construction. The four
 * long operations are wrapped in lambdas handed to ProcessAsync, so these methods return without a
 * result and the lambda ignores its argument. AbortCurrentOperation, Ping and Quit call straight
 * through. With one instance and multiple concurrency, calls from different clients can run at
 * once, and this class keeps no state besides the core reference.
 */
using System.ServiceModel;
using Rendario.Stitching.ServiceInterfaces;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Service;

/// <summary>
/// The WCF face of the one <see cref="StitchingServiceInternal"/>: each long operation is queued through
/// ProcessAsync and answers through the caller's callback.
/// </summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
public class StitchingService : IStitchingService
{
    private readonly StitchingServiceInternal service;

    /// <summary>Over the service core.</summary>
    public StitchingService(StitchingServiceInternal service)
    {
        this.service = service;
    }

    /// <inheritdoc/>
    public void RegisterTile(TileSet tileSet, TileRegistrationCollection registrations, int row, int column, AdjacentPosition[] neighborsToRegister, RegistrationOptions options)
    {
        // The per-tile step is passed as a delegate that captures row, column and the neighbours;
        // RegisterInternal supplies its argument m.
        this.service.ProcessAsync(_ => this.service.RegisterInternal(
            tileSet, registrations, m => StitchingServiceInternal.RegisterTile(m, row, column, neighborsToRegister), options));
    }

    /// <inheritdoc/>
    public void CalculatePositions(TileSet tileSet, TileRegistrationCollection registrations, OptimizationOptions options)
    {
        this.service.ProcessAsync(_ => this.service.CalculatePositions(tileSet, registrations, options));
    }

    /// <inheritdoc/>
    public void OptimizeTiles(TileSet tileSet, TileRegistrationCollection registrations, int numberOfPasses)
    {
        this.service.ProcessAsync(_ => this.service.OptimizeTiles(tileSet, registrations, numberOfPasses));
    }

    /// <inheritdoc/>
    public void StitchImages(TileSet tileSet, TileRegistrationCollection registrations, StitchedFileFormat targetFormat, StitchingOptions options)
    {
        this.service.ProcessAsync(_ => this.service.StitchImages(tileSet, registrations, targetFormat, options));
    }

    /// <inheritdoc/>
    public void AbortCurrentOperation() => this.service.AbortCurrentOperation();

    /// <inheritdoc/>
    public bool Ping() => this.service.Ping();

    /// <inheritdoc/>
    public void Quit() => this.service.Quit();
}
