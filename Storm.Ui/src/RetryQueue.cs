/*
 * Runs actions on the shared synchronization context. If an action throws, it is queued and
 * retried once a second on that same context until it succeeds or the object is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Storm.Ui
{
    internal class RetryQueue : IDisposable
    {
        private readonly SynchronizationContext _excelContext;
        private readonly Queue<Action> _queue = new Queue<Action>();
        private Timer _timer;

        public RetryQueue()
        {
            _excelContext = SharedProperties.SynchronizationContext;
            // The first tick comes after 1000 ms, then one every 1000 ms. Callbacks arrive on a
            // thread-pool thread, so the tick only posts the real work.
            _timer = new Timer(OnTimerTick, null, 1000, 1000);
        }

        public void Execute(Action action)
        {
            _excelContext.Post((dummy) => ExecuteImpl(action), null);
        }

        private void ExecuteImpl(Action action)
        {
            // Excel context
            try { action(); }
            catch { _queue.Enqueue(action); }
        }

        private void OnTimerTick(object state)
        {
            _excelContext.Post(OnTimerTickImpl, null);
        }

        private void OnTimerTickImpl(object state)
        {
            // Excel context
            try
            {
                while (_queue.Count > 0)
                {
                    // Run first, dequeue after. A failing action stays at the head and stops the
                    // loop, so it and everything behind it wait for the next tick in their
                    // original order.
                    _queue.Peek()();
                    _queue.Dequeue();
                }
            }
            catch { }
        }


        /// <summary>
        /// Stops retries. Actions still in the queue are left unrun.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
        }

    }
}
