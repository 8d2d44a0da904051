/*
 * Drives an ActivityWatch through its operation bracket, OperationStarted then OperationStopped,
 * after Init and with handlers attached first. It checks that the idle timeout, a quit signal and
 * the memory-limit event are all held back while an operation runs and are raised once it stops.
 */
using System.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Rendario.Stitching.Service.Tests;

public class ActivityWatchTests
{
    [Fact]
    public void IdleTimeoutFiresOnlyWithNoOperationInProgress()
    {
        using var watch = new ActivityWatch(NullLogger<ActivityWatch>.Instance, 1, long.MaxValue);
        using var timedOut = new ManualResetEvent(false);
        watch.InactivityTimeout += (_, _) => timedOut.Set();
        watch.Init();

        Assert.True(watch.OperationStarted());
        Assert.False(timedOut.WaitOne(1500));

        watch.OperationStopped();
        Assert.True(timedOut.WaitOne(3000));
        // Once the watch has timed out, it refuses new operations.
        Assert.False(watch.OperationStarted());
    }

    [Fact]
    public void QuitAndMemoryLimitWaitForTheRunningOperation()
    {
        using var watch = new ActivityWatch(NullLogger<ActivityWatch>.Instance, 60, 1);
        int quits = 0, limits = 0;
        watch.QuitSignalled += (_, _) => quits++;
        watch.VirtualBytesLimitReached += (_, _) => limits++;
        watch.Init();

        watch.OperationStarted();
        watch.SignalQuit();
        Assert.Equal(0, quits);
        Assert.Equal(0, limits);

        watch.OperationStopped();
        // These counts are read right after OperationStopped with no wait, so both events are
        // raised during that call.
        Assert.Equal(1, quits);
        Assert.Equal(1, limits);
    }
}
