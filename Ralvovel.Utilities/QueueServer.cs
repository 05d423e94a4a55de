/*
 * Batches items. Enqueue adds an item to the queue and arms a one-shot timer, once per batch, or
 * on every item with IsDelayProcess. The timer callback posts Tick to the captured context. Tick
 * raises Process once and then drains the queue in order, raising ProcessQueue for each item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Ralvovel.Utilities
{
    /// <summary>
    /// Collects items and hands them on, on the thread that created it (the UI thread), Interval ms after the
    /// first item, or with IsDelayProcess after the last one: Process first, then ProcessQueue for each item left.
    /// </summary>
    public class QueueServer<T> : Component
    {
        private readonly Queue<T> queue = new Queue<T>();
        /// <summary>
        /// Without a current context, for example off the UI thread, the default context posts Tick
        /// to the thread pool.
        /// </summary>
        private readonly SynchronizationContext context = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly System.Threading.Timer timer;
        private bool pending;

        public QueueServer()
        {
            timer = new System.Threading.Timer(state => context.Post(Tick, null));
        }

        public event EventHandler Process;

        public event ProcessQueueEventHandler<T> ProcessQueue;

        public bool IsDelayProcess { get; set; }

        public int Interval { get; set; } = 100;

        public Queue<T> Queue
        {
            get { return queue; }
        }

        public void Enqueue(T item)
        {
            queue.Enqueue(item);
            // Example: with Interval 100 and items at 0, 50 and 90 ms, Tick runs at 100 ms; with
            // IsDelayProcess each item restarts the timer, so it runs at 190 ms.
            if (IsDelayProcess || !pending)
            {
                pending = true;
                timer.Change(Interval, Timeout.Infinite);
            }
        }

        public void Clear()
        {
            queue.Clear();
        }

        private void Tick(object state)
        {
            // pending is cleared first, so an item enqueued by a handler arms a new timer; if the
            // loop below drains that item, the later Tick finds the queue empty and returns.
            pending = false;
            if (queue.Count == 0)
            {
                // Clear can empty the queue before the timer fires; then neither event is raised.
                return;
            }
            Process?.Invoke(this, EventArgs.Empty);
            // The count is checked on every pass, so items enqueued by handlers during the drain
            // are handled in this Tick.
            while (queue.Count > 0)
            {
                T item = queue.Dequeue();
                ProcessQueue?.Invoke(this, new ProcessQueueEventArgs<T>(item));
            }
        }

        protected override void Dispose(bool disposing)
        {
            timer.Dispose();
            queue.Clear();
            base.Dispose(disposing);
        }
    }

    public class ProcessQueueEventArgs<T> : EventArgs
    {
        public ProcessQueueEventArgs(T item)
        {
            Item = item;
        }

        public T Item { get; }
    }

    public delegate void ProcessQueueEventHandler<T>(object sender, ProcessQueueEventArgs<T> e);
}
