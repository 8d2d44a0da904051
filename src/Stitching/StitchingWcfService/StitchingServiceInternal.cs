/*
 * Runs the registration, position calculation, optimization and stitching requests of the
 * stitching service on thread-pool workers and reports each outcome through a WCF callback
 * channel. ProcessAsync reserves an operation slot on the ActivityWatch, captures the caller's
 * callback channel into a shared field, and queues a worker that later calls RegisterInternal,
 * CalculatePositions, OptimizeTiles or StitchImages. Each of these builds a StitchManager for its
 * job and publishes it in CurrentStitchManager so that AbortCurrentOperation on another thread can
 * reach it. It then runs the job, sends progress, state and completion callbacks, frees the
 * manager, and releases the ActivityWatch slot in a finally block. Stitching writes one file per
 * channel, one flattened multichannel file, or one OME-TIFF, and can add scale bars, TIFF
 * resolution tags and per-channel histograms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.ServiceLogger;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Algorithms.Alignment;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Algorithms.Blending;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Algorithms.Positioning;
using Rendario.Stitching.Algorithms.Positioning.Factories;
using Rendario.Stitching.ServiceInterfaces;
using Rendario.Stitching.Service.Configuration;
using Rendario.Stitching.Types;
using Maps.Common.ImageAnalysis;
using Maps.Common.LargeImage;
using Maps.Common.Mosaic.OMEMetadata;
using Maps.Common.Pyramid;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Microsoft.Extensions.Logging;
using Rendario.Types;
using ChannelParameters = Rendario.Stitching.Types.ChannelParameters;
using ColorMap = Rendario.Stitching.Types.ColorMap;

namespace Rendario.Stitching.Service;

/// <summary>
/// A helper class that holds all the core functionality needed for the service
///   but doesn't depend of a specific service host.
/// The code was kept as similar as possible to the original one
/// </summary>
public class StitchingServiceInternal
{
    /// <summary>
    /// Lets a caller pass in just the registration step, such as RegisterTile bound to a row and
    /// column, while RegisterInternal does the manager setup, exception capture, reporting and
    /// cleanup around it.
    /// </summary>
    internal delegate TileSetWorkerResults RegistrationWorker(
        StitchManager stitchManager);

    /// <summary>
    /// Byte budget passed to every TileImageFactory this class creates. The default is 130 MiB, and
    /// the constructor may replace it with a setting given in megabytes.
    /// </summary>
    private readonly int StitchingSourceTileCacheSize = 130 * 1024 * 1024;

    /// <summary>
    /// Guards currentStitchManager, which the worker thread writes and AbortCurrentOperation reads
    /// from a service call thread.
    /// </summary>
    private readonly object currentStitchManagerAccess = new object();

    /// <summary>
    /// Factories supplied at construction; each request creates fresh aligners, optimizers,
    /// blenders and managers from them, so no algorithm object is shared between requests.
    /// </summary>
    private readonly MultiPassPositionCalculatorFactory multiPassPositionCalculatorFactory;
    private readonly BorderOverlapAlignerFactory borderOverlapAlignerFactory;
    private readonly StitchManagerFactory stitchManagerFactory;
    private readonly SimpleBlenderFactory simpleBlenderFactory;
    private readonly InitialPositionCalculatorFactory initialPositionCalculatorFactory;
    private readonly EnhancedGradualBlenderFactory enhancedGradualBlenderFactory;

    private readonly ILogger<StitchingServiceInternal> logger;

    /// <summary>
    /// When set, the matching operation stops at entry for a debugger, and only if none is attached
    /// yet.
    /// </summary>
    private readonly bool debugRegistration;
    private readonly bool debugStitching;
    private readonly bool debugOptimization;

    /// <summary>
    /// Set by every ProcessAsync call from the current WCF operation context. Workers read it when
    /// they finish, so a later request replaces the channel that earlier running work reports to. A
    /// null value silences all callbacks.
    /// </summary>
    private IStitchingServiceCallback callback;

    /// <summary>
    /// Tracks running operations against the idle time and virtual memory limits. Every successful
    /// OperationStarted must be matched by exactly one OperationStopped.
    /// </summary>
    internal ActivityWatch ActivityWatch { get; private set; }

    /// <summary>
    /// The manager of the running operation, or null between operations. Read and write it only
    /// through CurrentStitchManager or under currentStitchManagerAccess.
    /// </summary>
    private StitchManager currentStitchManager;

    private StitchManager CurrentStitchManager
    {
        get
        {
            lock (this.currentStitchManagerAccess)
            {
                return this.currentStitchManager;
            }
        }

        set
        {
            lock (this.currentStitchManagerAccess)
            {
                this.currentStitchManager = value;
            }
        }
    }

    /// <summary>
    /// Reads the debug flags and app settings and builds the ActivityWatch. Any failure, such as a
    /// non-numeric setting that Convert rejects, is logged and rethrown, so the service instance is
    /// never created with half-read settings.
    /// </summary>
    public StitchingServiceInternal(
        MultiPassPositionCalculatorFactory multiPassPositionCalculatorFactory,
        BorderOverlapAlignerFactory borderOverlapAlignerFactory,
        StitchManagerFactory stitchManagerFactory,
        SimpleBlenderFactory simpleBlenderFactory,
        InitialPositionCalculatorFactory initialPositionCalculatorFactory,
        EnhancedGradualBlenderFactory enhancedGradualBlenderFactory,
        ActivityWatchFactory activityWatchFactory,
        ILogger<StitchingServiceInternal> logger,
        DebugConfiguration debugConfiguration)
    {
        this.multiPassPositionCalculatorFactory = multiPassPositionCalculatorFactory;
        this.borderOverlapAlignerFactory = borderOverlapAlignerFactory;
        this.stitchManagerFactory = stitchManagerFactory;
        this.simpleBlenderFactory = simpleBlenderFactory;
        this.initialPositionCalculatorFactory = initialPositionCalculatorFactory;
        this.enhancedGradualBlenderFactory = enhancedGradualBlenderFactory;
        this.logger = logger;

        // Culture is per thread, so this only affects the constructing thread; StitchImages sets
        // it again on its own worker thread.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            this.debugRegistration = debugConfiguration.DebugRegistration;
            this.debugStitching = debugConfiguration.DebugStitching;
            this.debugOptimization = debugConfiguration.DebugOptimization;

            // The setting is in megabytes, so for example "200" becomes 200 * 1024 * 1024 =
            // 209,715,200 bytes. A missing or empty setting keeps the 130 MiB default.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["StitchingSourceTileCacheSize"]))
            {
                this.StitchingSourceTileCacheSize =
                    Convert.ToInt32(ConfigurationManager.AppSettings["StitchingSourceTileCacheSize"]) * 1024 * 1024;
            }

            // The limit is passed to the ActivityWatch as a plain number. A missing setting, zero
            // or a negative value all give 60.
            int idleTimeLimit = 60;
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["ExitAfterIdleTime"]))
            {
                idleTimeLimit = Convert.ToInt32(ConfigurationManager.AppSettings["ExitAfterIdleTime"]);
                if (idleTimeLimit <= 0)
                {
                    idleTimeLimit = 60;
                }
            }

            // A zero or negative configured value falls back to the same default instead of being
            // passed on.
            long virtualBytesLimit = 1000000000; // 1 GB
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["VirtualBytesLimit"]))
            {
                virtualBytesLimit = Convert.ToInt64(ConfigurationManager.AppSettings["VirtualBytesLimit"]);
                if (virtualBytesLimit <= 0)
                {
                    virtualBytesLimit = 1000000000; // 1 GB
                }
            }

            this.ActivityWatch = activityWatchFactory.Create(idleTimeLimit, virtualBytesLimit);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Constructor");
            throw;
        }
    }

    /// <summary>
    /// Entry point for all long-running requests. It reserves a slot before any work is queued so
    /// that the worker's final OperationStopped always has a matching start.
    /// </summary>
    internal void ProcessAsync(WaitCallback workerItem)
    {
        // A refused start means no worker is queued and nothing needs releasing.
        if (!this.ActivityWatch.OperationStarted())
        {
            throw new InvalidOperationException("Cannot process, the service is probably closing");
        }

        // Must run on the WCF request thread, because OperationContext.Current is null on
        // thread-pool threads. The channel is kept in a field for the worker to use later.
        this.callback = System.ServiceModel.OperationContext.Current.GetCallbackChannel<IStitchingServiceCallback>();

        try
        {
            // Once queued, the worker owns the slot and releases it in its own finally block.
            ThreadPool.QueueUserWorkItem(workerItem);
        }
        catch (Exception e)
        {
            // The worker never ran, so the slot reserved above is released here to keep starts and
            // stops balanced.
            this.ActivityWatch.OperationStopped();
            this.logger.LogError(e, nameof(this.ProcessAsync));
            throw;
        }

        // These checks run on the calling thread only after the work is queued, so they do not
        // hold up or cancel the queued job.
        this.ActivityWatch.CheckVirtualBytes();
        this.ActivityWatch.CheckQuitSignal();
    }

    /// <summary>
    /// Called from a service thread while a worker is running. It only asks the current manager to
    /// abort; the worker sees Aborted or a state change and finishes normally.
    /// </summary>
    internal void AbortCurrentOperation()
    {
        this.logger.LogTrace(nameof(this.AbortCurrentOperation));

        try
        {
            // Holding the lock across both the read and Abort stops the worker from clearing
            // CurrentStitchManager between the null check and the call. Monitor locks are
            // reentrant, so the property's own lock on the same object does not deadlock.
            lock (this.currentStitchManagerAccess) // prevents a race condition
            {
                var stitchManager = this.CurrentStitchManager;
                if (stitchManager != null)
                {
                    stitchManager.Abort();
                }
                else
                {
                    // Thrown when no operation has published a manager, for example before
                    // StitchImages reaches its first channel or after the worker has cleared it.
                    // The exception is logged and rethrown to the caller.
                    throw new InvalidOperationException("Cannot abort at this time.");
                }
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "AbortCurrentOperation: Error at abort");
            throw;
        }
    }

    /// <summary>
    /// Returns the outcome of trying to start an operation. An accepted start is released at once,
    /// so the probe leaves no slot taken.
    /// </summary>
    internal bool Ping()
    {
        var isServiceBusy = this.ActivityWatch.OperationStarted();
        if (isServiceBusy)
        {
            this.ActivityWatch.OperationStopped();
        }

        return isServiceBusy;
    }

    /// <summary>
    /// Only signals the ActivityWatch; ProcessAsync checks for the signal through CheckQuitSignal.
    /// </summary>
    internal void Quit()
    {
        this.ActivityWatch.SignalQuit();
    }

    /// <summary>
    /// Null-tolerant, so callers can pass a manager that was never created. Any non-null tile image
    /// provider must be a TileImageFactory, or the cast throws InvalidCastException.
    /// </summary>
    private static void FreeStitchManager(StitchManager stitchManager)
    {
        if (stitchManager != null)
        {
            if (stitchManager.Montage != null)
            {
                stitchManager.Montage.Dispose();
            }

            // Registration and Stitching are checked separately because stitching managers set
            // Registration to null, and the blender holds the provider in that case.
            if (stitchManager.Registration != null &&
                stitchManager.Registration.TileImageProvider != null)
            {
                ((TileImageFactory)stitchManager.Registration.TileImageProvider).Clear();
            }

            if (stitchManager.Stitching != null &&
                stitchManager.Stitching.TileImageProvider != null)
            {
                ((TileImageFactory)stitchManager.Stitching.TileImageProvider).Clear();
            }
        }
    }

    /// <summary>
    /// Used for position calculations, which pass no tile image provider and keep the fluorescent
    /// preset.
    /// </summary>
    private ITileSetAligner InitAligner()
    {
        return InitAligner(null);
    }

    private ITileSetAligner InitAligner(ITileImageFactory tileImageProvider)
    {
        return InitAligner(tileImageProvider, BorderOverlapAligner.TypeOfImageDataType.Fluorescent);
    }

    /// <summary>
    /// Builds a border overlap aligner with the given preset, and applies an optional score
    /// threshold from app settings.
    /// </summary>
    private ITileSetAligner InitAligner(
        ITileImageFactory tileImageProvider,
        BorderOverlapAligner.TypeOfImageDataType preset)
    {
        // The first factory argument is passed as null here and only the tile image provider is
        // supplied.
        var aligner = this.borderOverlapAlignerFactory.Create(null!, tileImageProvider);
        aligner.TypeOfImageData = preset;

        try
        {
            // An absent setting becomes an empty string and leaves the aligner's default threshold
            // in place.
            string scoreThresholdAppSetting = ConfigurationManager.AppSettings["RegistrationScoreThreshold"] ?? "";
            if (!string.IsNullOrEmpty(scoreThresholdAppSetting))
            {
                // Parsed with en-US culture so a '.' decimal separator works regardless of thread
                // culture; "0.75" gives 0.75.
                var scoreThreshold = Convert.ToDouble(scoreThresholdAppSetting, new CultureInfo("en-US"));
                // Only values strictly between 0 and 1 are applied, so "0", "1" or "1.5" are
                // ignored. Parse errors fall into the empty catch below, and both cases keep the
                // default.
                if (scoreThreshold is > 0 and < 1)
                {
                    aligner.SetScoreThreshold(scoreThreshold);
                }
            }
        }
        catch
        {
            // score threshold remains a default value
        }

        return aligner;
    }

    /// <summary>
    /// Forwards progress to the client. UserState must be non-null, because it is turned into the
    /// message text with ToString.
    /// </summary>
    private void stitchManager_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        if (this.callback != null)
        {
            this.logger.LogTrace("stitchManager_ProgressChanged:callback.ProgressChanged, progress percentage: {progressPercentage}, user state: {userState}", e.ProgressPercentage, e.UserState);
            this.callback.ProgressChanged(e.ProgressPercentage, e.UserState.ToString()!);
        }
    }

    /// <summary>
    /// The sender is always the StitchManager whose event was subscribed, so the cast matches every
    /// subscription in this class.
    /// </summary>
    private void stitchManager_StateChanged(object sender, EventArgs e)
    {
        StitchManager stitchManager = (StitchManager)sender;
        OnStateChanged(stitchManager.State, stitchManager.LastException, stitchManager.StatusMessage);
    }

    /// <summary>
    /// Shared by the manager's StateChanged event and by StitchImages, which calls it directly to
    /// send the "Stitching..." and "Saving..." messages.
    /// </summary>
    private void OnStateChanged(StitchManagerState state, Exception lastException, string statusMessage)
    {
        // Should we ever use wcf reliable transport, we must prevent out-of-order execution here.
        //   (otherwise waitning state might be executed/received after the busy or done one)

        if (this.callback != null)
        {
            // A null exception is sent as a null message; otherwise the message is built from the
            // exception and its inner exceptions.
            var lastExceptionMessage = lastException != null
                                           ? RecursiveExceptionMessage.BuildMessage(lastException, 3)
                                           : null!;
            this.logger.LogInformation("OnStateChanged:callback.StateChanged, state: {state}, lastExceptionMessage: {lastExceptionMessage}, statusMessage: {statusMessage}",
                state, lastExceptionMessage, statusMessage);
            this.callback.StateChanged(state, lastExceptionMessage, statusMessage);
        }
    }

    /// <summary>
    /// Registration uses a caching TileImageFactory, so tiles read for one neighbor overlap can be
    /// reused for the next.
    /// </summary>
    private StitchManager CreateStitchManagerForRegistration(
        TileSet tileSet,
        TileRegistrationCollection registrations,
        BorderOverlapAligner.TypeOfImageDataType preset)
    {
        var stitchManager = this.stitchManagerFactory.Create();
        // Each registration request gets its own cache, which FreeStitchManager clears at the end.
        ITileImageFactory tileImageProvider = new TileImageFactory(this.StitchingSourceTileCacheSize);
        stitchManager.Registration = InitAligner(tileImageProvider, preset);
        stitchManager.Optimizer = this.multiPassPositionCalculatorFactory.Create();
        stitchManager.TileSet = tileSet;
        stitchManager.TileRegistrations = registrations;
        stitchManager.ProgressChanged += this.stitchManager_ProgressChanged;
        stitchManager.StateChanged += this.stitchManager_StateChanged;

        return stitchManager;
    }

    /// <summary>
    /// Runs on the worker queued by ProcessAsync. It always ends with exactly one OperationStopped,
    /// and reports either through the inner path or through the outer catch.
    /// </summary>
    internal void RegisterInternal(
        TileSet tileSet,
        TileRegistrationCollection existingRegistrations,
        RegistrationWorker workDelegate,
        RegistrationOptions options)
    {
        TileSetWorkerResults results = new TileSetWorkerResults();
        try
        {
            // Debugger.Break pauses here only when debugging is enabled and no debugger is
            // attached yet.
            if (this.debugRegistration && !Debugger.IsAttached)
            {
                Debugger.Break();
            }

            // Starts as null so that the finally block can free it even when creating the manager
            // throws.
            StitchManager stitchManager = null!;

            try
            {
                // The preset from the options selects how the aligner treats the image data.
                stitchManager = CreateStitchManagerForRegistration(tileSet, existingRegistrations, options.TypeOfImageData);
                TileRegistrationCollection registrations = null!;
                try
                {
                    // Publishing the manager before the work starts lets AbortCurrentOperation
                    // reach it while workDelegate runs.
                    this.CurrentStitchManager = stitchManager;
                    results = workDelegate(this.CurrentStitchManager);
                    // Read back from the manager, not from the argument, because the worker may
                    // have updated the registration collection it holds. It stays null if the
                    // worker threw.
                    registrations = this.CurrentStitchManager.TileRegistrations;
                }
                catch (Exception e)
                {
                    // Worker failures are captured into the results instead of escaping, so the
                    // client still gets a normal completion with Failed.
                    this.logger.LogError(e, nameof(RegisterInternal));
                    results.Exception = e;
                    results.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;
                }
                finally
                {
                    // Cleared before the callback and cleanup, so an abort request after this
                    // point gets the "Cannot abort" exception instead of reaching a manager that
                    // is being freed.
                    this.CurrentStitchManager = null;
                }

                // Reports the tile set, the results and the new registrations in one completion
                // message.
                if (this.callback != null)
                {
                    this.logger.LogInformation("RegisterInternal:callback.RegistrationCompleted, {tileSet}, {results}, {newRegistrations}",
                        tileSet, results, registrations);
                    this.callback.RegistrationCompleted(new ImageRegistrationResults
                    {
                        TileSet = tileSet,
                        OperationResults = results,
                        Registrations = registrations
                    });
                }
            }
            finally
            {
                // The nested try makes sure OperationStopped runs even if freeing the manager
                // throws.
                try
                {
                    FreeStitchManager(stitchManager);
                }
                finally
                {
                    this.ActivityWatch.OperationStopped();
                }
            }
        }
        catch (Exception e)
        {
            // Reached when manager creation, the callback or cleanup throws. Registrations are
            // reported as null because they cannot be trusted at this point.
            this.logger.LogError(e, nameof(RegisterInternal));
            if (this.callback != null)
            {
                results.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;
                this.logger.LogInformation("RegisterInternal:callback.RegistrationCompleted, {tileSet}, {results}",
                    tileSet, results);
                this.callback.RegistrationCompleted(
                    new ImageRegistrationResults
                    {
                        TileSet = tileSet,
                        OperationResults = results,
                        Registrations = null!
                    });
            }
        }
    }

    /// <summary>
    /// Registers the tile at the given row and column against the listed neighbors only. It is
    /// meant to be bound with its arguments and passed to RegisterInternal as the worker.
    /// </summary>
    internal static TileSetWorkerResults RegisterTile(StitchManager stitchManager, int row, int column, AdjacentPosition[] neighborsToRegister)
    {
        var results = new TileSetWorkerResults();
        // An empty grid cell is not an error: it reports Success with zero processed tiles, and
        // the aligner is not called.
        if (stitchManager.TileSet.Tiles.HasTileAt(row, column))
        {
            Tile tile = stitchManager.TileSet.Tiles.TileAt(row, column);

            results = stitchManager.AlignSingleTile(tile, neighborsToRegister);
        }
        else
        {
            results.NumberOfProcessedTiles = 0;
            results.ExecutionResult = TileSetWorkerResults.OperationResult.Success;
        }

        return results;
    }

    /// <summary>
    /// Create and configure a stitchmanager for optimization operations.
    /// </summary>
    /// <returns>Configured stitchmanager;</returns>
    private StitchManager CreateStitchManagerForPositionCalculations(TileSet tileSet, TileRegistrationCollection registrations)
    {
        // No tile image provider is passed, since these operations work from the registration
        // data.
        var stitchManager = this.stitchManagerFactory.Create();
        stitchManager.Registration = InitAligner();
        stitchManager.Optimizer = this.multiPassPositionCalculatorFactory.Create();
        stitchManager.TileSet = tileSet;
        stitchManager.TileRegistrations = registrations;
        stitchManager.ProgressChanged += this.stitchManager_ProgressChanged;
        stitchManager.StateChanged += this.stitchManager_StateChanged;
        return stitchManager;
    }

    /// <summary>
    /// Recalculates the positioning
    /// </summary>
    /// <param name="tileSet">Tileset to recalculate die positioning for</param>
    /// <param name="registrations">Tile registrations</param>
    /// <param name="options">Additional optionas</param>
    internal void CalculatePositions(TileSet tileSet, TileRegistrationCollection registrations, OptimizationOptions options)
    {
        // Created up front so that both catch paths can mark it Failed and send it to the client.
        TileSetWorkerResults workerResults = new TileSetWorkerResults();

        try
        {
            if (this.debugOptimization && !Debugger.IsAttached)
            {
                Debugger.Break();
            }

            StitchManager stitchManager = null!;

            try
            {
                stitchManager = CreateStitchManagerForPositionCalculations(tileSet, registrations);

                this.CurrentStitchManager = stitchManager;

                try
                {
                    // Only OptimizationOptions.Recalcualte asks the optimizer for the fast path;
                    // every other option value runs the full calculation.
                    bool fastPositionRecalculation = options == OptimizationOptions.Recalcualte;
                    workerResults = this.CurrentStitchManager.OptimizePositions(fastPositionRecalculation);

                    // The optimizer can end in the Error state without throwing. Its LastException
                    // is wrapped here so that the catch below records it like any thrown failure.
                    if (this.CurrentStitchManager.State == StitchManagerState.Error)
                    {
                        // exception encountered
                        throw new Exception("Error encountered during position calculations", this.CurrentStitchManager.LastException);
                    }
                }
                catch (Exception e)
                {
                    this.logger.LogError(e, nameof(CalculatePositions));

                    workerResults.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;
                    workerResults.Exception = e;
                }
                finally
                {
                    // Cleared before reporting, so a late abort request cannot reach a manager
                    // that is about to be freed.
                    this.CurrentStitchManager = null;
                }

                // A completion is sent even on failure; the results carry Failed and the
                // exception.
                if (this.callback != null)
                {
                    this.logger.LogInformation("CalculatePositions:callback.PositionCalculationCompleted, {tileSet}, {workerResults}",
                        tileSet, workerResults);
                    this.callback.PositionCalculationCompleted(
                        new PositioningResults
                        {
                            TileSet = tileSet,
                            OperationResults = workerResults
                        });
                }
            }
            finally
            {
                // OperationStopped sits in an inner finally, so the ActivityWatch slot is released
                // even if freeing the manager throws.
                try
                {
                    FreeStitchManager(stitchManager);
                }
                finally
                {
                    this.ActivityWatch.OperationStopped();
                }
            }
        }
        catch (Exception e)
        {
            // Covers failures in manager creation, the callback or cleanup. The client still gets
            // one completion with Failed.
            this.logger.LogError(e, nameof(CalculatePositions));
            if (this.callback != null)
            {
                workerResults.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;

                this.logger.LogInformation("CalculatePositions:callback.PositionCalculationCompleted, {tileSet}, {workerResults}",
                        tileSet, workerResults);
                this.callback.PositionCalculationCompleted(
                    new PositioningResults
                    {
                        TileSet = tileSet,
                        OperationResults = workerResults
                    });
            }
        }
    }

    /// <summary>
    /// Tries to resolves conflicts by trial-fixing methods
    /// </summary>
    /// <param name="tileSet">Tileset to delete the conflicts of</param>
    /// <param name="registrations">Tile registrations</param>
    /// <param name="numberOfPasses">Number of tries to resolve the conflicts</param>
    internal void OptimizeTiles(TileSet tileSet, TileRegistrationCollection registrations, int numberOfPasses)
    {
        // This results object is sent unchanged to the client on the normal path, since no worker
        // call updates it in this method.
        TileSetWorkerResults workerResults = new TileSetWorkerResults();

        try
        {
            if (this.debugOptimization && !Debugger.IsAttached)
            {
                Debugger.Break();
            }

            StitchManager stitchManager = null!;

            try
            {
                // The manager is created and freed without running an operation, and it is never
                // published for AbortCurrentOperation.
                stitchManager = CreateStitchManagerForPositionCalculations(tileSet, registrations);

                // CurrentStitchManager stays null throughout, so an abort request during this call
                // gets the "Cannot abort" exception.
                this.CurrentStitchManager = null!;

                if (this.callback != null)
                {
                    this.logger.LogInformation("OptimizeTiles:callback.OptimizationCompleted, {tileSet}, {workerResults}",
                        tileSet, workerResults);
                    this.callback.OptimizationCompleted(
                        new OptimizationResults
                        {
                            TileSet = tileSet,
                            Registrations = registrations,
                            OperationResults = workerResults
                        });
                }
            }
            finally
            {
                try
                {
                    FreeStitchManager(stitchManager);
                }
                finally
                {
                    this.ActivityWatch.OperationStopped();
                }
            }
        }
        catch (Exception e)
        {
            // On failure the same registrations are sent back with the results marked Failed.
            this.logger.LogError(e, nameof(OptimizeTiles));
            if (this.callback != null)
            {
                workerResults.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;
                this.logger.LogInformation("OptimizeTiles:callback.OptimizationCompleted, {tileSet}, {workerResults}",
                    tileSet, workerResults);
                this.callback.OptimizationCompleted(
                    new OptimizationResults
                    {
                        TileSet = tileSet,
                        Registrations = registrations,
                        OperationResults = workerResults
                    });
            }
        }
    }

    /// <summary>
    /// Create and configure a stitchmanager for stitching operations.
    /// </summary>
    /// <returns>Configured stitchmanager;</returns>
    private StitchManager CreateStitchManagerForStitching(TileSet tileSet, TileRegistrationCollection registrations, int currChannel,
        IList<StitchingChannel> channels, string targetFilename, StitchedFileFormat targetFormat, StitchingOptions options)
    {
        // Builds one manager per channel. The blender writes into a canvas from
        // CreateFactoryForFileType, which is chosen by the output format.
        var stitchManager = this.stitchManagerFactory.Create();
        ITileImageFactory tileImageProvider = new TileImageFactory(this.StitchingSourceTileCacheSize)
        {
            UseCache = false // each tile is loaded only once for stitching
        };

        // Stitching places tiles from existing registrations, so no aligner is set.
        stitchManager.Registration = null!;
        // This optimizer is built from the tile set and registrations, unlike the other
        // operations, which use the parameterless Create.
        stitchManager.Optimizer = this.multiPassPositionCalculatorFactory.Create(tileSet, registrations);
        stitchManager.TileSet = tileSet;
        stitchManager.TileRegistrations = registrations;

        // Which one to use blender ?
        if (options.EnableBlending)
        {
            // The blending path turns on the enhanced blender's blending, artifact reduction and
            // corner tile blending together, and passes cropping and brightness normalization
            // through from the options.
            var blender = this.enhancedGradualBlenderFactory.Create(options.CustomSize);
            blender.TileImageProvider = tileImageProvider;
            // Uses this channel's parameters, which must be non-null for TiledTiff output because
            // CameraScale is read to pick the pixel format.
            blender.CanvasProvider = CreateFactoryForFileType(targetFilename, targetFormat, channels[currChannel].ChannelParameters);
            blender.TileRegistrations = registrations;

            blender.EnableCropping = options.EnableCropping;
            blender.EnableBlending = true;
            blender.EnableArtifactReduction = true;
            blender.EnableCornerTilesBlending = true;
            blender.NormalizeBrightness = options.NormalizeBrightness;

            stitchManager.Stitching = blender;
        }
        else
        {
            // Used when blending is off; tiles are placed without gradual blending.
            var blender = this.simpleBlenderFactory.Create(options.CustomSize);
            blender.TileImageProvider = tileImageProvider;
            blender.CanvasProvider = CreateFactoryForFileType(targetFilename, targetFormat, channels[currChannel].ChannelParameters);
            blender.TileRegistrations = registrations;

            blender.EnableCropping = options.EnableCropping;
            blender.UseInversedTileStitchOrder = true; // produce images similar to old stitching
            blender.NormalizeBrightness = options.NormalizeBrightness;

            stitchManager.Stitching = blender;
        }

        // Progress is rescaled so that the client sees one 0–100 range across all channels, not a
        // restart at 0 for each one.
        stitchManager.ProgressChanged += (sender, e) =>
        {
            // With 3 channels, channel 1 at 50% gives (100 * 1 + 50) / 3 = 50, and the final
            // channel at 100% gives (200 + 100) / 3 = 100. Integer division rounds down.
            int progressPercent = 100 * currChannel + e.ProgressPercentage;
            progressPercent /= channels.Count;

            var args = new ProgressChangedEventArgs(progressPercent, e.UserState);
            this.stitchManager_ProgressChanged(sender, args);
        };
        stitchManager.StateChanged += this.stitchManager_StateChanged;
        return stitchManager;
    }

    /// <summary>
    /// Stitches a tilset into a single image
    /// </summary>
    /// <param name="tileSet">Tileset</param>
    /// <param name="registrations">Tile registrations</param>
    /// <param name="targetFormat">Output format</param>
    /// <param name="options">Additional options</param>
    internal void StitchImages(
        TileSet tileSet,
        TileRegistrationCollection registrations,
        StitchedFileFormat targetFormat,
        StitchingOptions options)
    {
        // Runs on a ProcessAsync worker. The outermost finally releases the ActivityWatch slot on
        // every path, and the inner try/catch turns stitching failures into a Failed completion.
        TileSetWorkerResults workerResults = new TileSetWorkerResults();

        try
        {
            // Number formatting and parsing on this worker thread use the invariant culture,
            // whatever the machine's settings are.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            if (this.debugStitching && !Debugger.IsAttached)
            {
                // Debugger.Launch blocks until a debugger is attached or the prompt is dismissed.
                Debugger.Launch(); // modal dialog-box, to stop progress until debugger is attached
            }

            // At least one channel is required, because channels[0] is read right away.
            IList<StitchingChannel> channels = options.Channels;

            // Starts as the first channel's path but is overwritten by each stitched channel. The
            // completion therefore reports the last channel's path, or channels[0]'s if every
            // channel is skipped.
            var targetFilename = channels[0].TargetFilename;

            var targetFilenames = new List<string>();

            OMETiff omeTiff = null!;
            MultiChannelPreprocessParameters parameters = null!;

            // Pixel sizes come from the options in meters and feed both the TIFF resolution tags
            // and the OME physical size.
            var physicalPixelSize = new Point<Quantity>(new Quantity(options.PixelWidth, Unit.Meter),
                                                        new Quantity(options.PixelHeight, Unit.Meter));

            // Only RawImage output can choose between the OME-TIFF and flattened modes; all other
            // formats write one file per channel.
            if (targetFormat == StitchedFileFormat.RawImage)
            {
                // Tests the extension before the last one, so "scan.ome.tif" gives ".ome" (in any
                // letter case) and selects OME-TIFF output, while "scan.tif" gives an empty
                // string.
                if (string.Compare(Path.GetExtension(Path.GetFileNameWithoutExtension(targetFilename)), ".ome", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    omeTiff = new OMETiff(channels.Count);
                }
                else if (options.Flattened && channels.Count > 1)
                {
                    // Flattening needs more than one channel; a single flattened channel takes the
                    // ordinary per-channel path.
                    parameters = new MultiChannelPreprocessParameters(channels.Count);

                    for (int i = 0; i < channels.Count; ++i)
                    {
                        ChannelParameters channelParams = channels[i].ChannelParameters;

                        Channel channel = parameters.Channels[i];
                        Maps.Common.Various.ChannelParameters p = channel as Maps.Common.Various.ChannelParameters;

                        // Channels without parameters keep the defaults created by
                        // MultiChannelPreprocessParameters.
                        if (channelParams != null)
                        {
                            p.Guid = channelParams.Guid;
                            p.Name = channelParams.Name;
                            p.DisplayOrder = channelParams.DisplayOrder;
                            p.IsVisible = channelParams.IsVisible;
                            p.IsAdditive = channelParams.IsAdditive;
                            p.IsInverted = channelParams.IsInverted;
                            p.Color = channelParams.Color;
                            p.Opacity = channelParams.Opacity;
                            p.PixelMax = channelParams.PixelMax;
                            p.PixelMin = channelParams.PixelMin;
                            p.ComputedPixelMin = channelParams.ComputedPixelMin;
                            p.ComputedPixelMax = channelParams.ComputedPixelMax;
                            p.CameraPixelMax = channelParams.CameraPixelMax;
                            p.CameraScale = channelParams.CameraScale;
                            p.Gamma = channelParams.Gamma;
                            // Transparency of zero pixels is always turned off for flattened
                            // output, while the TiledTiff metadata below copies it from the
                            // channel.
                            p.ZeroIsTransparent = false;
                            foreach (ColorMap colorMap in channelParams.ColorMaps)
                            {
                                var map = new Maps.Common.Various.ColorMap
                                    {
                                        Color = colorMap.Color,
                                        IsSolid = colorMap.IsSolid,
                                        UserMinPixelIntensity = colorMap.UserMinPixelIntensity,
                                        UserMaxPixelIntensity = colorMap.UserMaxPixelIntensity
                                    };
                                p.ColorMaps.Add(map);
                            }

                            foreach (KeyValuePair<string, string> pair in channelParams.Metadata)
                            {
                                p.Metadata.Add(pair.Key, pair.Value);
                            }
                        }
                    }
                }
            }

            // Held outside the try so that the finally block can free a manager left over by an
            // exception or a break.
            StitchManager stitchManager = null!;
            Size savedImageSize = Size.Empty;
            bool success = true;

            try
            {
                // A non-null parameters object marks flattened mode: channels are stitched in
                // memory and merged into one file.
                if (parameters != null)
                {
                    var images = new List<RawImage>();

                    // Each channel gets a fresh manager that is published, stitched, converted to
                    // a RawImage and freed before the next channel starts.
                    for (int currChannel = 0; currChannel < channels.Count; ++currChannel)
                    {
                        TileSet subsetToStitch;
                        if (channels[currChannel].TileSetImageCover != null)
                        {
                            subsetToStitch = tileSet.ApplyCover(channels[currChannel].TileSetImageCover);
                        }
                        else
                        {
                            subsetToStitch = tileSet;
                        }

                        // A channel whose cover leaves no tiles is skipped. It adds no image and
                        // its target file name is never used.
                        if (subsetToStitch.Count == 0)
                        {
                            continue;
                        }

                        // write individual files
                        targetFilename = channels[currChannel].TargetFilename;
                        // Stitching uses the full registration collection even when the tile set
                        // is a covered subset.
                        stitchManager = CreateStitchManagerForStitching(subsetToStitch, registrations, currChannel, channels, targetFilename, targetFormat, options);
                        this.CurrentStitchManager = stitchManager;

                        this.OnStateChanged(this.CurrentStitchManager.State, null!, "Stitching...");

                        // Position recalculation runs only while stitching channel 0. If channel 0
                        // is skipped because its subset is empty, no channel recalculates.
                        if (currChannel == 0)
                        {
                            this.RecalculateTilePositionsIfNeeded(subsetToStitch, options);
                        }

                        // StitchTiles can end in Error or Aborted without throwing, so both states
                        // are checked right after it.
                        workerResults = this.CurrentStitchManager.StitchTiles();

                        // The "Saving..." state is sent before the error check, so the client can
                        // receive it even when the next step throws.
                        this.OnStateChanged(this.CurrentStitchManager.State, null!, "Saving...");

                        // Wraps the manager's LastException so that the catch below records it in
                        // the results.
                        if (this.CurrentStitchManager.State == StitchManagerState.Error)
                        {
                            // exception encountered
                            throw new Exception("Error encountered during stitching", this.CurrentStitchManager.LastException);
                        }

                        // An aborted channel stops the loop, and success goes false for the final
                        // report.
                        if (this.CurrentStitchManager.Aborted)
                        {
                            success = false;
                            break;
                        }

                        // Overwritten for every finished channel, so the reported size is the last
                        // channel's montage size.
                        savedImageSize = new Size(this.CurrentStitchManager.Montage.Width, this.CurrentStitchManager.Montage.Height);

                        // add image in parameters
                        ILargeImage largeImage = this.CurrentStitchManager.Montage;
                        RawImage image;
                        // A positive ImagePixelWidth requests a preview of that width instead of
                        // the full-resolution montage.
                        if (options.ImagePixelWidth > 0)
                        {
                            image = largeImage.GetPreview(options.ImagePixelWidth);
                        }
                        else
                        {
                            if (largeImage is LargeRawImage)
                            {
                                // Raw montages are cloned read-only so the image can still be used
                                // after FreeStitchManager disposes the montage at the end of this
                                // iteration.
                                image = ((RawImage)largeImage.GetUnderlyingObject()).Clone(RawImage.Access.ReadOnly);
                            }
                            else
                            {
                                image = largeImage.GetImageData(0, 0, largeImage.Width, largeImage.Height);
                            }
                        }

                        // The scale bar is drawn into each channel image before merging, so it
                        // appears in the flattened output.
                        if (options.EnableScaleBar)
                        {
                            DrawScaleBar(ref image, options);
                        }

                        images.Add(image);

                        // Clearing CurrentStitchManager before freeing keeps AbortCurrentOperation
                        // from reaching a disposed manager between channels.
                        this.CurrentStitchManager = null!;
                        FreeStitchManager(stitchManager);
                        stitchManager = null!;
                    }

                    // get image size
                    var imageSize = new Size(images[0].Descriptor.Width, images[0].Descriptor.Height);

                    // All channel images are merged at the size of the first collected image. If
                    // every channel was skipped, images is empty, images[0] throws, and the catch
                    // below reports the failure.
                    using (var flattener = new MultiChannelFlattener(imageSize)) //caution in 8-bit GrayScale, better option is now pyramids
                    {
                        flattener.CreateMultiChannel(images, parameters, targetFilename);
                    }

                    // Resolution tags are written, and the file is listed in MultiTargetFilenames,
                    // only when at least one tile has a non-empty image path.
                    var dummyFileName = string.Empty;
                    foreach (Tile tile in tileSet.Tiles)
                    {
                        if (tile != null && !string.IsNullOrEmpty(tile.ImageFileFullPath))
                        {
                            dummyFileName = tile.ImageFileFullPath;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(dummyFileName))
                    {
                        UpdateTiffDPI(targetFilename, physicalPixelSize);
                        targetFilenames.Add(targetFilename);
                    }
                }
                else
                {
                    // Holds the size of the last processed channel image in the OME and
                    // per-channel branches.
                    Size channelImageSize = Size.Empty;
                    // Per-channel mode: either each channel goes into the shared OME-TIFF, or each
                    // channel's montage is saved to its own file.
                    for (int currChannel = 0; currChannel < channels.Count; ++currChannel)
                    {
                        StitchingChannel currentChannel = channels[currChannel];

                        TileSet subsetToStitch;
                        if (currentChannel.TileSetImageCover != null)
                        {
                            subsetToStitch = tileSet.ApplyCover(currentChannel.TileSetImageCover);
                        }
                        else
                        {
                            subsetToStitch = tileSet;
                        }

                        if (subsetToStitch.Count == 0)
                        {
                            continue;
                        }

                        // Each channel writes to its own target path, and SaveLargeImage may
                        // change it further for streamed output.
                        targetFilename = currentChannel.TargetFilename;

                        stitchManager = CreateStitchManagerForStitching(subsetToStitch, registrations, currChannel, channels, targetFilename, targetFormat, options);
                        this.CurrentStitchManager = stitchManager;

                        this.OnStateChanged(this.CurrentStitchManager.State, null!, "Stitching...");

                        if (currChannel == 0)
                        {
                            this.RecalculateTilePositionsIfNeeded(subsetToStitch, options);
                        }

                        workerResults = this.CurrentStitchManager.StitchTiles();

                        this.OnStateChanged(this.CurrentStitchManager.State, null!, "Saving...");

                        if (this.CurrentStitchManager.State == StitchManagerState.Error)
                        {
                            // exception encountered
                            throw new Exception("Error encountered during stitching", this.CurrentStitchManager.LastException);
                        }

                        if (this.CurrentStitchManager.Aborted)
                        {
                            success = false;
                            break;
                        }

                        savedImageSize = new Size(this.CurrentStitchManager.Montage.Width, this.CurrentStitchManager.Montage.Height);

                        // OME mode keeps every channel in memory as a colored bitmap and writes
                        // the file only after the loop.
                        if (omeTiff != null)
                        {
                            ILargeImage largeImage = this.CurrentStitchManager.Montage;
                            RawImage image;

                            if (options.ImagePixelWidth > 0)
                            {
                                image = largeImage.GetPreview(options.ImagePixelWidth);
                            }
                            else
                            {
                                if (largeImage is LargeRawImage)
                                {
                                    // The raw montage is used directly, with no copy, because it
                                    // is converted to a BitmapSource below while the montage is
                                    // still alive.
                                    image = (RawImage)largeImage.GetUnderlyingObject();
                                }
                                else
                                {
                                    image = largeImage.GetImageData(0, 0, largeImage.Width, largeImage.Height);
                                }
                            }

                            if (options.EnableScaleBar)
                            {
                                DrawScaleBar(ref image, options);
                            }

                            // Recorded from the image actually stored, which is the preview size
                            // when a preview width is set.
                            channelImageSize = new Size(image.Size.Width, image.Size.Height);

                            // Channels without parameters are drawn in white; otherwise the
                            // channel's display color is used.
                            System.Windows.Media.Imaging.BitmapSource bitmapSource = Maps.Common.Pyramid.Utilities.GetBitmapSource(image.ToBitmap());
                            System.Windows.Media.Color color = currentChannel.ChannelParameters != null
                                ? currentChannel.ChannelParameters.Color
                                : System.Windows.Media.Colors.White;
                            omeTiff.SetChannel(currChannel, color, bitmapSource);
                        }
                        else
                        {
                            // The returned name can differ from the requested one. Streamed TIFFs
                            // get a "_WIDTHxHEIGHT" suffix, and later steps must use the returned
                            // name.
                            targetFilename = SaveLargeImage(this.CurrentStitchManager.Montage, targetFilename, options, out channelImageSize);

                            // Only .tif and .tiff outputs get resolution tags and are added to
                            // MultiTargetFilenames.
                            var ext = Path.GetExtension(targetFilename);
                            if (string.Compare(ext, ".tiff", StringComparison.OrdinalIgnoreCase) == 0 ||
                                string.Compare(ext, ".tif", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                var dummyFileName = string.Empty;
                                foreach (Tile tile in tileSet.Tiles)
                                {
                                    if (tile != null && !string.IsNullOrEmpty(tile.ImageFileFullPath))
                                    {
                                        dummyFileName = tile.ImageFileFullPath;
                                        break;
                                    }
                                }

                                if (!string.IsNullOrEmpty(dummyFileName))
                                {
                                    UpdateTiffDPI(targetFilename, physicalPixelSize);
                                    targetFilenames.Add(targetFilename);
                                }
                            }

                            // Histograms are written under a "histograms" folder next to the
                            // output, one XML file per channel, named after the channel Guid.
                            if (options.CalculateHistograms)
                            {
                                var destFolder = Path.Combine(Path.GetDirectoryName(targetFilename)!, "histograms");
                                if (!Directory.Exists(destFolder))
                                {
                                    Directory.CreateDirectory(destFolder);
                                }

                                // One bin for every 16-bit value, 0 through 65535, so 65,536 bins.
                                // The intensity ceiling is the channel's CameraScale cast to
                                // ushort, and ChannelParameters must be non-null here.
                                var histogram = new Histogram(UInt16.MaxValue + 1);
                                histogram.MaxPixelIntensity = (ushort)currentChannel.ChannelParameters.CameraScale;

                                using (var histogramCalculator = new LargeImageHistogramCalculator())
                                {
                                    histogramCalculator.Initialize(this.CurrentStitchManager.Montage, histogram);
                                    // The calculator's Finished event is awaited before the
                                    // histogram is written, so the file only ever holds a complete
                                    // count.
                                    var finished = new ManualResetEvent(false);
                                    histogramCalculator.Finished += (s, a) => finished.Set();
                                    histogramCalculator.Run();
                                    finished.WaitOne();
                                }

                                // Channels that share a Guid map to the same histogram file, so
                                // the later one overwrites the earlier.
                                var fileName = currentChannel.ChannelParameters.Guid + ".xml";
                                var destPath = Path.Combine(destFolder, fileName);

                                try
                                {
                                    histogram.WriteToFile(destPath);
                                }
                                catch (Exception e)
                                {
                                    this.logger.LogError(e, "StitchImages, Error saving histogram");
                                    throw;
                                }
                            }
                        }


                        // Clears the published manager before freeing it, as in the flattened
                        // loop, so abort requests never reach a disposed manager.
                        this.CurrentStitchManager = null;

                        FreeStitchManager(stitchManager);
                        stitchManager = null!;
                    }

                    // The OME-TIFF is written once, after all channels are set, to the last
                    // channel's target name.
                    if (omeTiff != null)
                    {
                        // OME metadata stores the pixel size in micrometres, so 5e-7 m becomes 0.5
                        // with unit "µm".
                        omeTiff.SetPhysicalPixelSize(
                            physicalPixelSize.X.GetValue(SIPrefix.Micro),
                            physicalPixelSize.Y.GetValue(SIPrefix.Micro),
                            "µm",
                            "µm");
                        // Channels that were skipped, or that come after an abort, have no image
                        // set in the OME file.
                        omeTiff.WriteToFile(targetFilename);

                        var dummyFileName = string.Empty;
                        foreach (Tile tile in tileSet.Tiles)
                        {
                            if (tile != null && !string.IsNullOrEmpty(tile.ImageFileFullPath))
                            {
                                dummyFileName = tile.ImageFileFullPath;
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(dummyFileName))
                        {
                            UpdateTiffDPI(targetFilename, physicalPixelSize);
                            targetFilenames.Add(targetFilename);
                        }
                    }
                    else if (targetFormat == StitchedFileFormat.TiledTiff)
                    {
                        // TiledTiff output also writes the channel metadata for
                        // options.RealNumChannels channels. That count must not exceed
                        // channels.Count, since channels[i] is indexed for each of them.
                        parameters = new MultiChannelPreprocessParameters(options.RealNumChannels);
                        for (int i = 0; i < options.RealNumChannels; ++i)
                        {
                            ChannelParameters channelParams = channels[i].ChannelParameters;

                            Channel channel = parameters.Channels[i];
                            Maps.Common.Various.ChannelParameters p = channel as Maps.Common.Various.ChannelParameters;

                            if (channelParams != null)
                            {
                                p.Guid = channelParams.Guid;
                                p.Name = channelParams.Name;
                                p.DisplayOrder = channelParams.DisplayOrder;
                                p.IsVisible = channelParams.IsVisible;
                                p.IsAdditive = channelParams.IsAdditive;
                                p.Color = channelParams.Color;
                                p.Opacity = channelParams.Opacity;
                                p.PixelMax = channelParams.PixelMax;
                                p.PixelMin = channelParams.PixelMin;
                                p.ComputedPixelMin = channelParams.ComputedPixelMin;
                                p.ComputedPixelMax = channelParams.ComputedPixelMax;
                                p.CameraPixelMax = channelParams.CameraPixelMax;
                                p.CameraScale = channelParams.CameraScale;
                                p.Gamma = channelParams.Gamma;
                                // Unlike flattened output, pyramid metadata keeps the channel's
                                // own ZeroIsTransparent flag.
                                p.ZeroIsTransparent = channelParams.ZeroIsTransparent;
                                foreach (ColorMap colorMap in channelParams.ColorMaps)
                                {
                                    var map = new Maps.Common.Various.ColorMap
                                        {
                                            Color = colorMap.Color,
                                            IsSolid = colorMap.IsSolid,
                                            UserMinPixelIntensity = colorMap.UserMinPixelIntensity,
                                            UserMaxPixelIntensity = colorMap.UserMaxPixelIntensity
                                        };
                                    p.ColorMaps.Add(map);
                                }

                                foreach (KeyValuePair<string, string> pair in channelParams.Metadata!)
                                {
                                    p.Metadata.Add(pair.Key, pair.Value);
                                }
                            }
                        }

                        // The metadata file goes to the folder of the last stitched channel's
                        // target.
                        parameters.WriteToFile(Path.GetDirectoryName(targetFilename));
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, nameof(StitchImages));
                workerResults.Exception = e;
                workerResults.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;
                success = false;
            }
            finally
            {
                // Runs after normal completion, an abort break or an exception. A manager that was
                // left published and unfreed is released here, and FreeStitchManager accepts null
                // when the loop already freed it.
                this.CurrentStitchManager = null!;

                FreeStitchManager(stitchManager);
                stitchManager = null!;
            }

            // Sent whenever the inner block finishes, even after a caught failure. Success is
            // false on error or abort, and the size is that of the last finished channel.
            if (this.callback != null)
            {
                this.logger.LogInformation("StitchImages:callback.StitchingCompleted. targetFileName: {targetFilename}", targetFilename);
                // MultiTargetFilenames lists only files that got resolution tags; raw, pyramid and
                // streamed non-TIFF outputs are reported through TargetFilename.
                this.callback.StitchingCompleted(new ImageStitchingResults
                {
                    OperationResults = workerResults,
                    Success = success,
                    TargetFilename = targetFilename,
                    MultiTargetFilenames = targetFilenames,
                    TargetImageHeight = savedImageSize.Height,
                    TargetImageWidth = savedImageSize.Width
                });
            }
        }
        catch (Exception e)
        {
            // Reached only for failures outside the inner try, such as setup of the channel
            // parameters or the completion callback itself. It reports no file and -1 for both
            // dimensions.
            this.logger.LogError(e, nameof(StitchImages));
            if (this.callback != null)
            {
                workerResults.ExecutionResult = TileSetWorkerResults.OperationResult.Failed;

                this.logger.LogInformation("StitchImages:callback.StitchingCompleted, {tileSet}, {workerResults}",
                    tileSet, workerResults);
                this.callback.StitchingCompleted(new ImageStitchingResults
                {
                    OperationResults = workerResults,
                    Success = false,
                    TargetFilename = null!,
                    TargetImageHeight = -1,
                    TargetImageWidth = -1
                });
            }
        }
        finally
        {
            // The single OperationStopped for this request, placed outermost so it also runs when
            // the failure report throws.
            this.ActivityWatch.OperationStopped();
        }
    }

    /// <summary>
    /// draws a scalebar to image
    /// </summary>
    private static void DrawScaleBar(ref RawImage image, StitchingOptions option)
    {
        // Without a preview, the layout uses the image's own size and the configured pixel width
        // in meters.
        Size imageSize = image.Size;
        double widthPerPixel = option.PixelWidth; // in meters

        // For a preview 1000 px wide of a 2e-3 m by 1e-3 m area, the height becomes ceil(1000 *
        // 1e-3 / 2e-3) = 500 and the pixel width becomes 2e-3 / 1000 = 2e-6 m.
        if (option.ImagePixelWidth > 0)
        {
            // user selected a preview size with a given image pixel width, so calculate the pixel height from it
            imageSize = new Size(option.ImagePixelWidth, (int)Math.Ceiling(option.ImagePixelWidth * option.PhysicalHeight / option.PhysicalWidth));
            // since this also changes the pixel width of the image, recalculate it in based on the new dimensions
            widthPerPixel = option.PhysicalWidth / option.ImagePixelWidth; // in meters
        }

        // The calculator picks the bar's size and its background rectangle from the image size and
        // the meters per pixel.
        ScalebarProperties scalebarProperties = ScalebarCalculator.CalculateScalebarProperties(imageSize, widthPerPixel);
        Rectangle scalebarRect = scalebarProperties.BackgroundRect;

        // Only the scale bar's background rectangle is copied out, converted to a bitmap,
        // modified, and pasted back at the same location.
        var subImage = ImageUtilities.CopySubImage(image, scalebarRect);
        using (Bitmap bitmap = subImage.ToBitmap())
        {
            // using a glasses analogy, create a scalebar pair of glasses:
            // draw scalebar into a new bitmap, which will serve as the left glass
            // we'll then paste the scalebar from the left glass to the right glass,
            // but with stronger intensity if 16 bit, and lower grayscale if 8 bit

            using (Bitmap leftGlass = new Bitmap(bitmap.Width, bitmap.Height))
            {
                // The bar is drawn into a blank 32-bit ARGB bitmap (the default format of new
                // Bitmap) at its origin, so the two bitmaps line up pixel for pixel.
                ScalebarHelper.DrawScalebar(leftGlass, scalebarProperties, new Point(0, 0));
                PasteScaleBar(bitmap, leftGlass);
            }
            subImage = ImageUtilities.Bitmap2RawImage(bitmap);
        }
        // Pasting at the rectangle's own location puts the modified region back exactly where it
        // was copied from.
        ImageUtilities.PasteImage(image, scalebarRect.Location, subImage);
    }

    /// <summary>
    /// Merges a 32-bit drawn scale bar into an 8-bit or 16-bit grayscale bitmap of the same size.
    /// Drawn pixels set the output intensity, and undrawn pixels are pulled toward a fixed gray so
    /// the bar's background stays visible on dark images.
    /// </summary>
    private static unsafe void PasteScaleBar(Bitmap destBitmap, Bitmap sourceBitmap)
    {
        // assume dest is 8 / 16 bit and sourceBitmap is 32 RGB
        const byte minIntensityForScalingBarInDarkImage = 60;
        // Every format other than 8bpp indexed is treated as 2 bytes per pixel.
        int bitsPerPixel = destBitmap.PixelFormat == PixelFormat.Format8bppIndexed ?
                                                                8 : 16;
        int bytesPerPixel = (bitsPerPixel == 8) ? 1 : 2;

        BitmapData destData = destBitmap.LockBits(new Rectangle(0, 0, destBitmap.Width, destBitmap.Height),
                                                 ImageLockMode.ReadWrite, destBitmap.PixelFormat);
        // Strides are in bytes and can include row padding, so each row start is computed from the
        // stride rather than from the width.
        int destStride = destData.Stride;

        BitmapData srcData = sourceBitmap.LockBits(new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height),
                                                 ImageLockMode.ReadWrite, sourceBitmap.PixelFormat);
        int srcStride = srcData.Stride;

        var destPixels = (byte*)destData.Scan0.ToPointer();
        // The source is read as one int per pixel, which matches the 32-bit format of the drawn
        // bitmap.
        var srcPixels = (int*)srcData.Scan0.ToPointer();

        for (int y = 0; y < destBitmap.Height; ++y)
        {
            byte* destLine = destPixels + (y * destStride);
            // The byte stride is divided by 4 because srcPixels is an int pointer; a 400-byte
            // stride moves 100 ints per row.
            int* srcLine = srcPixels + ((y * srcStride) / 4);

            for (int x = 0; x < destBitmap.Width; ++x, destLine += bytesPerPixel, ++srcLine)
            {
                // Only the red component is read as the bar intensity, and any non-zero value
                // counts as drawn.
                byte intensity = Color.FromArgb(*srcLine).R;
                bool intensityIsNonZero = intensity > 0;

                if (bitsPerPixel == 8)
                {
                    if (intensityIsNonZero)
                    {
                        *destLine = intensity;
                    }
                    else
                    {
                        // Undrawn 8-bit pixels are averaged with 60; a pixel of 200 becomes 130
                        // and a pixel of 0 becomes 30. The clamp to 255 never triggers because the
                        // average is at most 157.
                        int newPixel = (*destLine + minIntensityForScalingBarInDarkImage) / 2;
                        *destLine = newPixel > byte.MaxValue ? byte.MaxValue : (byte)newPixel;
                    }
                }
                else
                {
                    // In the 16-bit path a drawn 8-bit intensity is stretched to the full range;
                    // 255 becomes 65535 and 128 becomes 32896.
                    var destLine16Bit = (ushort*)destLine;
                    if (intensityIsNonZero)
                    {
                        *destLine16Bit = (ushort)(intensity / (double)byte.MaxValue * ushort.MaxValue);
                    }
                    else
                    {
                        // 60 scaled to 16 bits gives 60 / 255 * 65535 = 15420.
                        ushort minIntensityForScalingBarInDarkImage16Bit = (ushort)(minIntensityForScalingBarInDarkImage / (double)byte.MaxValue * ushort.MaxValue);
                        // An undrawn pixel of 1000 becomes (1000 + 15420) / 2 = 8210.
                        int newPixel = (*destLine16Bit + minIntensityForScalingBarInDarkImage16Bit) / 2; // assume pixel is max intensity
                        *destLine16Bit = newPixel > ushort.MaxValue ? ushort.MaxValue : (ushort)newPixel;
                    }
                }
            }
        }

        // Both bitmaps must be unlocked before they are used again. An exception in the loop would
        // leave them locked, since there is no finally here.
        destBitmap.UnlockBits(destData);
        sourceBitmap.UnlockBits(srcData);
    }

    /// <summary>
    /// Relies on CurrentStitchManager being published, because it uses that manager's optimizer;
    /// StitchImages calls it only after setting it.
    /// </summary>
    private void RecalculateTilePositionsIfNeeded(TileSet copiedTileSet, StitchingOptions options)
    {
        // initail position calculator will also serve to activate tiles without any registration
        bool tilePositionsNeededRecalculation =
            this.FixInitialTilePositionsIfRequired(copiedTileSet);

        // If the user modified the position of any tiles,  force vectorized position recalculation.
        if (tilePositionsNeededRecalculation || options.AfterManualIntervention)
        {
            // Recalculates every tile position, which is needed after the initial positions were
            // reset or the user moved tiles.
            this.CurrentStitchManager.Optimizer.CalculateAllPositions();
        }
    }

    /// <summary>
    /// Resets initial positions only for tiles that have no unaligned position yet, and tells the
    /// caller whether it did.
    /// </summary>
    private bool FixInitialTilePositionsIfRequired(TileSet tileSet)
    {
        // POSITIONING PATCH: Unclear why position calculation are not performed during/before stitching.
        //  (Note. in registration request they seem to be calculated) Until issue is resolved,
        //  recalcule positions before stitching.
        //
        // Note: This is different from the initial convergence issue fix.
        //   - This code will only recalcule positions of untials tiles (ones with no registrations)
        //     wherease the other one (SimpleVectorizedHungarianOptimizer) preserved positions
        //     iof tiles that were registered.
        int numberOfTilesWithoutRegistration = tileSet.Tiles.Count(tile => tile.PositioningDetails.UnalignedPosition.IsEmpty);

        // The threshold is more than one unpositioned tile: one gives false, and two or more give
        // true.
        bool tilePositionsNeededRecalculation = numberOfTilesWithoutRegistration > 1;
        if (tilePositionsNeededRecalculation)
        {
            // Only initial positions are updated here; the full recalculation is left to the
            // caller.
            InitialPositionCalculator initialPositionCalculator = this.initialPositionCalculatorFactory.Create(tileSet);
            initialPositionCalculator.UpdateInitialPositionsOnly();
        }

        return tilePositionsNeededRecalculation;
    }

    /// <summary>
    /// Opens the written TIFF in append mode and updates the resolution of its first directory.
    /// </summary>
    private static void UpdateTiffDPI(string targetFilename, Point<Quantity> physicalPixelSize)
    {
        using (var tiff = BitMiracle.LibTiff.Classic.Tiff.Open(targetFilename, "a"))
        {
            tiff.SetDirectory(0);
            // For a 0.5 µm pixel, 1 / (0.5 * 3.93701e-5) ≈ 50800; the value is truncated to an int
            // before it is stored.
            var xResolution = 1.0 / (physicalPixelSize.X.GetValue(SIPrefix.Micro) * 3.93701e-5);
            var yResolution = 1.0 / (physicalPixelSize.Y.GetValue(SIPrefix.Micro) * 3.93701e-5);
            tiff.SetHorizontalResolution((int)xResolution);
            tiff.SetVerticalResolution((int)yResolution);
            // Writes the updated first directory back to the file before the using block closes
            // it.
            tiff.CheckpointDirectory();
        }
    }

    /// <summary>
    /// Picks the canvas that the blender draws into, by output format. Formats other than the three
    /// handled throw NotSupportedException.
    /// </summary>
    private static ILargeImageFactory CreateFactoryForFileType(string targetFilename, StitchedFileFormat format, ChannelParameters channelParams)
    {
        switch (format)
        {
            case StitchedFileFormat.TiledTiff:
            {
                // A CameraScale of 4095 gives a 16-bit grayscale pyramid, and 255 or less gives
                // 8-bit indexed.
                if (channelParams.CameraScale > byte.MaxValue)
                {
                    return new LargePyramidImageFactory(targetFilename, PixelFormat.Format16bppGrayScale, channelParams.ZeroIsTransparent);
                }
                else
                {
                    return new LargePyramidImageFactory(targetFilename, PixelFormat.Format8bppIndexed, channelParams.ZeroIsTransparent);
                }
            }

            case StitchedFileFormat.RawImage:
            {
                return new LargeRawImageFactory();
            }

            case StitchedFileFormat.StreamedTiff:
            {
                // FileMode.CreateNew throws if the file already exists. The stream passes to the
                // stream image factory, and SaveLargeImage closes it later.
                var stream = new FileStream(targetFilename, FileMode.CreateNew);
                return new LargeStreamImageFactory(stream);
            }

            default:
                throw new NotSupportedException("File type not supported for stitching: " + format.ToString());
        }
    }

    /// <summary>
    /// Saves a finished montage according to its concrete type and returns the path actually
    /// written, which only differs for streamed images. The saved pixel size is returned through
    /// savedImageSize, and any failure is logged and rethrown.
    /// </summary>
    private string SaveLargeImage(
        ILargeImage image,
        string targetFilename,
        StitchingOptions options,
        out Size savedImageSize)
    {
        try
        {
            // Pyramids are written by their definition files at the target path, with pixel and
            // physical sizes in meters.
            if (image is LargePyramidImage)
            {
                ImagePyramid pyramid = (ImagePyramid)image.GetUnderlyingObject();
                pyramid.PixelSize = new SizeLength(options.PixelWidth, options.PixelHeight, LinearUnit.Meters);
                // The physical size is the pixel count times the pixel size; 1000 px at 5e-7 m
                // gives 5e-4 m.
                pyramid.PhysicalSize = new SizeLength(image.Width * options.PixelWidth, image.Height * options.PixelHeight, LinearUnit.Meters);

                pyramid.WriteDefinitionFiles(targetFilename);

                savedImageSize = new Size(image.Width, image.Height);
                return targetFilename;
            }
            else if (image is LargeRawImage)
            {
                RawImage rawImage;
                // Raw montages can be shrunk to a preview and get a scale bar before they are
                // written, so the saved size can differ from the montage size.
                if (options.ImagePixelWidth > 0)
                {
                    rawImage = image.GetPreview(options.ImagePixelWidth);
                }
                else
                {
                    rawImage = (RawImage)image.GetUnderlyingObject();
                }

                if (options.EnableScaleBar)
                {
                    DrawScaleBar(ref rawImage, options);
                }

                savedImageSize = new Size(rawImage.Size.Width, rawImage.Size.Height);
                ImageFileWriter.Save(targetFilename, rawImage);
                return targetFilename;
            }
            else if (image is LargeStreamImage streamImage)
            {
                // The extension is removed here and added back after the size suffix, so
                // "out/scan.tif" at 4000x3000 becomes "out/scan_4000x3000.tif".
                var ext = Path.GetExtension(targetFilename);
                var newFileName = targetFilename;
                if (ext.Length > 0)
                {
                    newFileName = newFileName.Substring(0, newFileName.Length - ext.Length);
                }

                // The stream is closed first in both branches, so that the streamed file can be
                // deleted or moved afterwards.
                if (options.ImagePixelWidth > 0)
                {
                    var rawImage = image.GetPreview(options.ImagePixelWidth);

                    streamImage.Stream.Close();
                    newFileName += string.Format("_{0}x{1}", rawImage.Size.Width, rawImage.Size.Height);
                    newFileName += ext;
                    if (File.Exists(newFileName))
                    {
                        File.Delete(newFileName);
                    }

                    savedImageSize = new Size(rawImage.Size.Width, rawImage.Size.Height);
                    ImageFileWriter.Save(newFileName, rawImage);
                    // The full-size streamed file is removed; only the preview under the suffixed
                    // name remains.
                    File.Delete(targetFilename);
                }
                else
                {
                    streamImage.Stream.Close();
                    newFileName += string.Format("_{0}x{1}", image.Width, image.Height);
                    newFileName += ext;
                    if (File.Exists(newFileName))
                    {
                        File.Delete(newFileName);
                    }

                    // An existing file with the suffixed name is deleted above, so the move does
                    // not fail on a name collision.
                    File.Move(targetFilename, newFileName);

                    savedImageSize = new Size(image.Width, image.Height);
                }

                return newFileName;
            }
            else if (image is LargeTiffImage tiffImage)
            {
                // TIFF montages are written straight to the requested path at their full size.
                tiffImage.SaveToFile(targetFilename);
                savedImageSize = new Size(image.Width, image.Height);
                return targetFilename;
            }
            else
            {
                // Any other montage type is rejected. The message names the target's extension,
                // and the exception is logged and rethrown below.
                throw new NotSupportedException("File type not supported for stitching: " + Path.GetExtension(targetFilename));
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, nameof(SaveLargeImage));
            throw;
        }
    }
}
