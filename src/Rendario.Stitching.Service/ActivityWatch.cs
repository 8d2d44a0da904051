/*
 * Tracks how many operations are running and raises one of three events when the service has been
 * idle too long, when process memory passes a limit, or when a quit request can be honoured. A
 * one-shot timer is armed by Init, stopped whenever an operation starts, and re-armed each time
 * the running count falls back to zero. Callers bracket each unit of work with OperationStarted
 * and OperationStopped. A false result from OperationStarted means the idle timeout already fired
 * and the work must not begin. Count and phase changes happen under one lock, and the events
 * raised from the timer, SignalQuit and OperationStopped fire while that lock is held.
 */
using System;
using System.Diagnostics;
using System.Timers;
using Microsoft.Extensions.Logging;

namespace Rendario.Stitching.Service
{
    public class ActivityWatch:IDisposable
    {
        private readonly ILogger<ActivityWatch> logger;
        private readonly long virtualBytesLimit;
        private bool disposed;
        /// <summary>
        /// One-shot because AutoReset is false: it fires once per Start, so every new idle period
        /// must be started by Init or OperationStopped.
        /// </summary>
        private Timer inactivityTimer;
        /// <summary>
        /// Number of OperationStarted calls not yet matched by OperationStopped, guarded by sync.
        /// </summary>
        private int operationsInProgress;
        private readonly object sync = new object();
        /// <summary>
        /// Set once the timeout fires with nothing running and never cleared, not even by Init.
        /// From then on OperationStarted refuses work and SignalQuit raises nothing.
        /// </summary>
        private bool finalPhase;
        /// <summary>
        /// Kept even while busy, so that the last OperationStopped can raise QuitSignalled once the
        /// service becomes idle.
        /// </summary>
        private bool quitSignal;

        public ActivityWatch(ILogger<ActivityWatch> logger, int inactivityTimeSec, long virtualBytesLimit)
        {
            this.logger = logger;
            this.virtualBytesLimit = virtualBytesLimit;
            // System.Timers.Timer rejects an interval that is not positive, so inactivityTimeSec
            // must be at least 1.
            inactivityTimer = new Timer(TimeSpan.FromSeconds(inactivityTimeSec).TotalMilliseconds);
            inactivityTimer.AutoReset = false;
            inactivityTimer.Elapsed += inactivityTimer_Elapsed;
        }


        private void inactivityTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock(sync)
            {
                // Elapsed can still arrive after an operation has started. Re-checking the count
                // under the lock keeps the timeout from firing while anything is running.
                if(operationsInProgress == 0)
                {
                    finalPhase = true;
                    OnInactivityTimeout();
                }
            }
        }

        public void Init()
        {
            lock (sync)
            {
                // Measures the idle period from this call. finalPhase and quitSignal keep their
                // values.
                operationsInProgress = 0;
                inactivityTimer?.Stop();
                inactivityTimer?.Start();
            }
        }

        public void SignalQuit()
        {
            quitSignal = true;
            lock(sync)
            {
                if (finalPhase)
                {
                    return;
                }
                if (operationsInProgress == 0)
                {
                    OnQuitSignalled();
                }
            }
        }

        public bool OperationStarted()
        {
            lock(sync)
            {
                // InactivityTimeout has already been raised, so the caller is told not to begin.
                if (finalPhase)
                {
                    return false;
                }
                operationsInProgress++;
                inactivityTimer.Stop();
            }
            return true;
        }

        public void OperationStopped()
        {
            lock(sync)
            {
                // If there are more stops than starts, the count is left negative and the call
                // throws below.
                operationsInProgress--;
                if (operationsInProgress == 0)
                {
                    // Memory and quit checks run only at the moment the count reaches zero, so
                    // both events are raised only while no operation is counted. The timer is then
                    // re-armed for a fresh idle period.
                    CheckVirtualBytes();
                    CheckQuitSignal();
                    inactivityTimer?.Start();
                }
                else if (operationsInProgress < 0)
                {
                    throw new InvalidOperationException();
                }
            }
        }

        public void CheckVirtualBytes()
        {
            var p = Process.GetCurrentProcess();
            // Compares the peak working set with virtualBytesLimit. A peak never drops, so once
            // the limit is reached the event is raised again at every later idle point.
            var virtualBytes = p.PeakWorkingSet64;
            if (virtualBytes >= virtualBytesLimit)
            {
                OnVirtualBytesLimitReached();
            }
        }

        public void CheckQuitSignal()
        {
            if (quitSignal)
            {
                OnQuitSignalled();
            }
        }

        public event EventHandler InactivityTimeout;
        public event EventHandler VirtualBytesLimitReached;
        public event EventHandler QuitSignalled;

        private void OnInactivityTimeout()
        {
            InactivityTimeout?.Invoke(this, EventArgs.Empty);
        }

        private void OnVirtualBytesLimitReached()
        {
            logger.LogInformation("OnVirtualBytesLimitReached(): {message}", "VirtualBytes limit reached!");
            VirtualBytesLimitReached?.Invoke(this, EventArgs.Empty);
        }

        private void OnQuitSignalled()
        {
            logger.LogInformation("OnQuitSignalled(): {message}", "Application asks the service to quit");
            QuitSignalled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;

                //Take this object off the finalization queue and prevent finalization code for this object from executing a second time.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by an instance of the ActivityWatch class and optionally disposes of the managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void OnDispose(bool disposing)
        {
            // Only the managed timer needs releasing, so the finalizer path with disposing false
            // does nothing. Unhooking Elapsed first keeps a pending tick from calling back into
            // this object.
            if (disposing && inactivityTimer != null)
            {
                inactivityTimer.Elapsed -= inactivityTimer_Elapsed;
                inactivityTimer.Dispose();
                inactivityTimer = null;
            }
        }

        ~ActivityWatch()
        {
            OnDispose(false);
        }
    }

    /// <summary>
    /// Shares one logger across every watch it creates, while each watch gets its own timer, count
    /// and limit.
    /// </summary>
    public class ActivityWatchFactory
    {
        private readonly ILogger<ActivityWatch> logger;

        public ActivityWatchFactory(ILogger<ActivityWatch> logger)
        {
            this.logger = logger;
        }

        public ActivityWatch Create(int inactivityTimeSec, long virtualBytesLimit)
        {
            return new ActivityWatch(logger, inactivityTimeSec, virtualBytesLimit);
        }
    }
}
