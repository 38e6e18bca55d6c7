// Stand-in for Excel's main thread and its message loop: what the add-in posts to the Excel thread runs when the host pumps.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ExcelHost
{
    internal sealed class HostContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private readonly int _threadId = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == _threadId)
            {
                d(state);
                return;
            }

            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was posted so far; returns whether anything ran.</summary>
        public bool RunPending(Action<Exception> onError)
        {
            bool ran = false;
            while (_queue.TryDequeue(out var item))
            {
                ran = true;
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception e)
                {
                    onError(e);
                }
            }

            return ran;
        }
    }
}
