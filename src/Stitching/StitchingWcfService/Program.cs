/*
 * Builds a dependency-injection container holding the stitching factories, a debug configuration
 * read from App.config flags and the two service classes, then hosts the container's
 * StitchingService over unsecured net.tcp at the configured address. Main blocks on a manual-reset
 * event that any of three activity-watch events sets: inactivity timeout, virtual-bytes limit or a
 * quit signal. Once the event is set, the host is aborted, the activity watch disposed and 0
 * returned.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rendario.Stitching.Algorithms;
using Rendario.Stitching.Algorithms.Alignment.Factories;
using Rendario.Stitching.Algorithms.Blending.Factories;
using Rendario.Stitching.Algorithms.Positioning.Factories;
using Rendario.Stitching.ServiceInterfaces;
using Rendario.Stitching.Service.Configuration;

namespace Rendario.Stitching.Service;

/// <summary>
/// Hosts the stitching service on the net.tcp address of App.config until it is idle too long,
/// over its memory limit, or asked to quit.
/// </summary>
public static class Program
{
    /// <summary>Runs the service; returns when it ends.</summary>
    public static int Main()
    {
        // Everything is a singleton, so the StitchingService handed to the host and the activity
        // watch read below sit on the same StitchingServiceInternal instance.
        using var services = new ServiceCollection()
            .AddLogging(logging => logging.AddConsole())
            .AddSingleton<MultiPassPositionCalculatorFactory>()
            .AddSingleton<BorderOverlapAlignerFactory>()
            .AddSingleton<StitchManagerFactory>()
            .AddSingleton<SimpleBlenderFactory>()
            .AddSingleton<InitialPositionCalculatorFactory>()
            .AddSingleton<EnhancedGradualBlenderFactory>()
            .AddSingleton<ActivityWatchFactory>()
            .AddSingleton(new DebugConfiguration
            {
                DebugRegistration = IsSet("DebugRegistration"),
                DebugStitching = IsSet("DebugStitching"),
                DebugOptimization = IsSet("DebugOptimization")
            })
            .AddSingleton<StitchingServiceInternal>()
            .AddSingleton<StitchingService>()
            .BuildServiceProvider();

        var logger = services.GetRequiredService<ILogger<StitchingService>>();
        var activityWatch = services.GetRequiredService<StitchingServiceInternal>().ActivityWatch;
        using var end = new ManualResetEvent(false);
        // The handlers only set the event; shutdown itself runs on the main thread after WaitOne,
        // whichever event fired first.
        activityWatch.InactivityTimeout += (_, _) => end.Set();
        activityWatch.VirtualBytesLimitReached += (_, _) => end.Set();
        activityWatch.QuitSignalled += (_, _) => end.Set();

        // The ServiceAddress setting must be present and an absolute URI, or the Uri constructor
        // throws before anything is hosted.
        var address = new Uri(ConfigurationManager.AppSettings["ServiceAddress"]);
        var host = new ServiceHost(services.GetRequiredService<StitchingService>(), address);
        host.AddServiceEndpoint(typeof(IStitchingService), new NetTcpBinding(SecurityMode.None), string.Empty);
        host.Open();
        logger.LogInformation("Stitching service listening at {address}", address);
        // Init comes after host.Open and after the handlers are attached.
        activityWatch.Init();

        end.WaitOne();
        logger.LogInformation("Stitching service ending");
        // Abort, not Close: Mono's net.tcp listener throws on a thread of its own when a host with open sessions closes
        host.Abort();

        activityWatch.Dispose();
        return 0;
    }

    /// <summary>
    /// A missing, empty or unparsable setting counts as false; only a value such as "true" or
    /// "True" turns the flag on.
    /// </summary>
    private static bool IsSet(string setting) =>
        bool.TryParse(ConfigurationManager.AppSettings[setting], out var value) && value;
}
