/*
 * Lets a caller stop waiting on a task once a token is canceled, without stopping the task itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Storm.Ui
{
    public static class Helpers
    {
        public static async Task ExecuteWithCancellation(
            this Task workTask, CancellationToken ct)
        {
            var cancelTcs = new TaskCompletionSource<bool>();

            // The registration completes cancelTcs; disposing it unregisters the callback when the
            // wait ends.
            using (ct.Register(
                s => ((TaskCompletionSource<bool>)s).TrySetResult(true),
                cancelTcs))
            {
                // workTask may fail.
                var firstTaskToFinish = await Task.WhenAny(workTask, cancelTcs.Task);
                // If cancellation wins, the exception is thrown while workTask may still be
                // running.
                var cancelled = (object)firstTaskToFinish != workTask;
                if (cancelled)
                {
                    throw new OperationCanceledException(ct);
                }

                // workTask is already finished here; awaiting it rethrows its exception, if any.
                await workTask;
            }
        }
    }
}
