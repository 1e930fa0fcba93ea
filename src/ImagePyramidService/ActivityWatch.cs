/*
 * Tracks running operations so the service process can decide when to end. Callers wrap each
 * operation in OperationStarted and OperationStopped. While the count is zero, a one-shot timer
 * runs; if it fires with no work pending, the watch enters a final phase that refuses new
 * operations and raises InactivityTimeout. Each time the count drops to zero, the watch also
 * compares peak working set with a limit and checks for a quit request, raising
 * VirtualBytesLimitReached or QuitSignalled. Init must be called to start the timer, and every
 * event is raised while the lock is held.
 */
using System;
using System.Diagnostics;
using System.Timers;

namespace Rendario.PyramidService.Service
{
    public class ActivityWatch : IDisposable
    {
        readonly object sync = new object();
        readonly long virtualBytesLimit;
        System.Timers.Timer? inactivityTimer;
        int operationsInProgress = 0;

        bool finalPhase = false;
        bool quitSignal = false;

        bool disposed = false;

        public ActivityWatch(int inactivityTimeSec, long virtualBytesLimit)
        {
            this.virtualBytesLimit = virtualBytesLimit;
            // AutoReset is false, so the timer fires at most once per Start; for example, 60
            // seconds becomes a 60000 ms interval.
            inactivityTimer = new System.Timers.Timer(TimeSpan.FromSeconds(inactivityTimeSec).TotalMilliseconds);
            inactivityTimer.AutoReset = false;
            inactivityTimer.Elapsed += inactivityTimer_Elapsed;
        }

        void inactivityTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            lock (sync)
            {
                // An operation that started after the timer elapsed but before this lock was taken
                // keeps the service alive, so the timeout is ignored.
                if (operationsInProgress == 0)
                {
                    // Nothing here clears finalPhase, not even Init, so from now on
                    // OperationStarted keeps returning false.
                    finalPhase = true;
                    OnInactivityTimeout();
                }
            }
        }

        public void Init()
        {
            lock (sync)
            {
                operationsInProgress = 0;
                inactivityTimer?.Stop();
                inactivityTimer?.Start();
            }
        }

        public void SignalQuit()
        {
            // The flag stays set, so if operations are still running, the last OperationStopped
            // raises QuitSignalled through CheckQuitSignal.
            quitSignal = true;
            lock (sync)
            {
                // After an inactivity timeout the service is already ending, so no quit event is
                // raised.
                if (finalPhase)
                    return;
                if (operationsInProgress == 0)
                    OnQuitSignalled();
            }
        }

        public bool OperationStarted()
        {
            lock (sync)
            {
                if (finalPhase)
                    return false;
                operationsInProgress++;
                inactivityTimer?.Stop();
                return true;
            }
        }

        public void OperationStopped()
        {
            lock (sync)
            {
                // Any call to this without a matching successful OperationStarted drives the count
                // below zero and throws, after the decrement has already been applied.
                operationsInProgress--;
                if (operationsInProgress == 0)
                {
                    CheckVirtualBytes();
                    CheckQuitSignal();
                    inactivityTimer?.Start();
                }
                else if (operationsInProgress < 0)
                    throw new InvalidOperationException();
            }
        }

        public void CheckVirtualBytes()
        {
            // PeakWorkingSet64 is the highest working set the process has reached, and it never
            // falls. Once it passes the limit, every later check raises the event again.
            if (Process.GetCurrentProcess().PeakWorkingSet64 >= virtualBytesLimit)
                OnVirtualBytesLimitReached();
        }

        public void CheckQuitSignal()
        {
            if (quitSignal)
                OnQuitSignalled();
        }

        public event EventHandler? InactivityTimeout;
        public event EventHandler? VirtualBytesLimitReached;
        public event EventHandler? QuitSignalled;

        void OnInactivityTimeout()
        {
            InactivityTimeout?.Invoke(this, EventArgs.Empty);
        }

        void OnVirtualBytesLimitReached()
        {
            VirtualBytesLimitReached?.Invoke(this, EventArgs.Empty);
        }

        void OnQuitSignalled()
        {
            QuitSignalled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only an explicit Dispose detaches and disposes the timer; the finalizer passes false and
        /// leaves the timer alone.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (inactivityTimer != null)
                    inactivityTimer.Elapsed -= inactivityTimer_Elapsed;
                inactivityTimer?.Dispose();
                inactivityTimer = null;
            }
        }

        ~ActivityWatch()
        {
            OnDispose(false);
        }

    }
}
