/*
 * Debounces calls to Start. Each Start bumps a generation counter and rearms a one-shot timer, so
 * only the last Start within Interval leads to a Process. The timer callback runs on a pool thread
 * and posts to the captured context. There the posted delegate checks under the lock that the
 * generation is unchanged, a Process is still queued and the object is not disposed, and clears
 * queued before raising Process. Stop and Abort bump the generation, so a post already in flight
 * does nothing. A second, periodic timer posts Tick once StartTimer is called with EnableTick.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Ralvovel.Utilities
{
    /// <summary>
    /// Raises Process once, Interval ms after the last Start(), and with EnableTick and StartTimer() Tick every
    /// TickPerTimerTickCount intervals. Start() may be called from any thread, also after Dispose(); the events
    /// are raised on the thread that created the object (the UI thread).
    /// </summary>
    public class DelayProcess : Component
    {
        /// <summary>
        /// The context captured at construction decides where events run; without one, the default
        /// context posts to the thread pool.
        /// </summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly System.Threading.Timer delayTimer, tickTimer;
        private int generation;
        private bool queued, disposed;

        public DelayProcess()
        {
            delayTimer = new System.Threading.Timer(Elapsed);
            tickTimer = new System.Threading.Timer(state => context.Post(OnTick, null));
        }

        public event EventHandler Process;

        public event EventHandler Tick;

        public int Interval { get; set; } = 100;

        public bool EnableTick { get; set; }

        public int TickPerTimerTickCount { get; set; } = 1;

        /// <summary>Whether a Process is pending.</summary>
        public bool Queued
        {
            get { return queued; }
        }

        public void StartTimer()
        {
            if (EnableTick)
            {
                // Example: Interval 100 and TickPerTimerTickCount 3 give a Tick every 300 ms;
                // counts below 1 are taken as 1.
                int period = Interval * Math.Max(1, TickPerTimerTickCount);
                tickTimer.Change(period, period);
            }
        }

        public void Start()
        {
            lock (delayTimer)
            {
                if (disposed)
                {
                    return;
                }
                queued = true;
                generation++;
                // Rearming the one-shot timer pushes the fire time back, so repeated Start calls
                // within Interval keep delaying Process.
                delayTimer.Change(Interval, Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (delayTimer)
            {
                queued = false;
                // The timer stays armed, but the new generation makes its post, or one already
                // posted, see a mismatch and return.
                generation++;
            }
        }

        public void Abort()
        {
            Stop();
        }

        private void Elapsed(object state)
        {
            // The generation is read when the timer fires; a Start after this read changes it, so
            // this post is dropped and the rearmed timer fires later.
            int fired = generation;
            context.Post(delegate
            {
                lock (delayTimer)
                {
                    if (fired != generation || !queued || disposed)
                    {
                        return;
                    }
                    // Process is raised outside the lock, so Start calls from other threads are
                    // not blocked while handlers run.
                    queued = false;
                }
                Process?.Invoke(this, EventArgs.Empty);
            }, null);
        }

        private void OnTick(object state)
        {
            if (!disposed)
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (delayTimer)
            {
                // Setting the flag under the lock means a concurrent Start either finishes arming
                // the timer first or sees disposed and returns.
                disposed = true;
            }
            delayTimer.Dispose();
            tickTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
