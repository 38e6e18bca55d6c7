/*
 * Cancels a token source and then passes it to DisposableHelpers.DisposeAndNull through the
 * caller's own reference.
 */
using System;
using System.Threading;

namespace QuadeRex
{
    public static class CancellationTokenHelpers
    {
        public static void CancelAndDispose( ref CancellationTokenSource cancellationTokenSource )
        {
            if ( cancellationTokenSource == null ) return;

            try
            {
                cancellationTokenSource.Cancel();
            }
            catch ( ObjectDisposedException )
            {
                // A source that was already disposed cannot be cancelled; clearing the reference
                // leaves the finally block nothing to dispose.
                cancellationTokenSource = null;
            }
            finally
            {
                DisposableHelpers.DisposeAndNull( ref cancellationTokenSource );
            }
        }
    }
}
