/*
 * Lets callers await a signal: WaitAsync returns the current shared task, Set completes it for
 * every waiter, and Reset swaps in a new task only after the current one has completed.
 */
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace Ellevo.Connectivity.AvalancheClient
{
    public class AsyncManualResetEvent
    {
        TaskCompletionSource<bool> _source = new TaskCompletionSource<bool>();
        public Task WaitAsync() { return _source.Task; }

        public void Set() { _source.TrySetResult(true); }

        public void Reset()
        {
            while (true)
            {
                var tcs = _source;
                // Loops until the task is still pending or this thread's swap wins, so a
                // concurrent Reset never gets its new task replaced.
                if (!tcs.Task.IsCompleted ||
                Interlocked.CompareExchange(ref _source, new TaskCompletionSource<bool>(), tcs) == tcs)
                    return;
            }
        }
    }
}
