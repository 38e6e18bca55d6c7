/*
 * Runs an async callback after a delay, either once or repeatedly, until stopped. Start cancels
 * any earlier run and launches one loop tied to a fresh CancellationTokenSource, and Stop cancels
 * that source and forgets the loop task. A period of -1 selects a single run. Cancellation inside
 * the callback is swallowed, but any other exception ends the loop and faults the stored task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuadeRex.Diagnostics;

namespace QuadeRex
{
    public class AsyncTimer : IDisposable
    {
        private readonly Func<CancellationToken, Task> _loader;
        private Task _ticking;
        private CancellationTokenSource _cancellationTokenSource;

        public AsyncTimer(Func<CancellationToken, Task> loader, string name = null)
        {
            if ( loader == null ) ExceptionHelpers.ThrowArgumentNull( nameof(loader) );

            _loader = loader;
        }

        public TimeSpan Period => TimeSpan.FromMilliseconds( PeriodMillis );

        public int PeriodMillis { get; private set; }

        public bool IsActive => _ticking != null;

        private async Task TickOnceAsync(int dueTimeMillis, CancellationToken token)
        {
            try
            {
                // A due time of -1 makes Task.Delay wait until cancellation, so the callback never
                // runs.
                await Task.Delay( dueTimeMillis, token );
                await TickAsync( token );
            }
            catch ( OperationCanceledException ) { }
        }

        private async Task TickPeriodicallyAsync(int dueTimeMillis, int periodMillis, CancellationToken token)
        {
            try
            {
                // Unlike the single-run path, a due time of 0 or -1 skips the first delay and runs
                // the callback at once.
                if ( dueTimeMillis > 0 ) await Task.Delay( dueTimeMillis, token );

                while ( true )
                {
                    await TickAsync( token );
                    // The period counts from the end of one callback to the start of the next, so
                    // runs never overlap; a period of 0 runs them back to back.
                    await Task.Delay( periodMillis, token );
                }
            }
            catch ( OperationCanceledException ) { }
        }

        private async Task TickAsync(CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                await _loader( token ).ConfigureAwait( false );
            }
            catch ( OperationCanceledException ) { }
        }

        public void Start(int dueTimeMillis, int periodMillis)
        {
            if ( dueTimeMillis < -1 ) ExceptionHelpers.ThrowArgumentOutOfRange( nameof(dueTimeMillis), "Non negative number or -1 expected." );
            if ( periodMillis < -1 ) ExceptionHelpers.ThrowArgumentOutOfRange( nameof(periodMillis), "Non negative number or -1 expected." );

            Stop();

            PeriodMillis = periodMillis;

            _cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _cancellationTokenSource.Token;
            _ticking = periodMillis == -1 ? TickOnceAsync( dueTimeMillis, cancellationToken )
                                          : TickPeriodicallyAsync( dueTimeMillis, periodMillis, cancellationToken );
        }

        public void Start(TimeSpan dueTime, TimeSpan period)
        {
            // Casting truncates fractional milliseconds; Timeout.InfiniteTimeSpan converts to -1
            // and keeps its meaning.
            int dueTimeMillis = (int)dueTime.TotalMilliseconds;
            int periodMillis  = (int)period.TotalMilliseconds;

            Start( dueTimeMillis, periodMillis );
        }

        public void Stop()
        {
            if ( _cancellationTokenSource != null )
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            if ( _ticking != null )
            {
                // Task.Dispose throws for a task that has not finished, so a loop still running is
                // only dropped; it ends when its cancelled delay throws.
                if ( _ticking.IsCompleted )
                    _ticking.Dispose();
                _ticking = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
