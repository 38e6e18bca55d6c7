/*
 * Counts free slots up to a fixed maximum and lets async or blocking callers take one, queuing
 * them in FIFO order when none are free. Waits and releases share one lock over the waiter queue.
 * A release hands its slot straight to the oldest waiter and raises the count only when nobody
 * waits, so the count stays zero while the queue is non-empty. Disposal or finalization completes
 * every pending waiter with false; afterwards WaitAsync returns false at once and Release throws
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ellevo;
using QuadeRex.Diagnostics;

namespace QuadeRex
{
    public sealed class AsyncSemaphore : IDisposable
    {
        /// <summary>
        /// Shared completed results, so an immediate grant, or a refusal after disposal, allocates
        /// no task.
        /// </summary>
        private static readonly Task<bool> __completedTask = TaskEx.FromResult( true  );
        private static readonly Task<bool> __failedTask    = TaskEx.FromResult( false );

        private int _count;
        private int _disposeState = 0;

        private readonly Queue<TaskCompletionSource<bool>> _waitingTasksQueue;
        private readonly int _maxCount;

        public AsyncSemaphore(int maximumCount) : this( maximumCount, maximumCount ) { }

        public AsyncSemaphore(int initialCount, int maximumCount)
        {
            ExceptionHelpers.ThrowIfNegative(maximumCount, nameof(maximumCount));

            if ( initialCount > maximumCount )
                ExceptionHelpers.ThrowArgumentOutOfRange( nameof(initialCount) );

            _maxCount          = maximumCount;
            _count             = initialCount;
            _waitingTasksQueue = new Queue<TaskCompletionSource<bool>>();
        }

        /// <summary>
        /// Waiters still pending when the object is collected without Dispose are completed with
        /// false rather than left waiting.
        /// </summary>
        ~AsyncSemaphore() => CancelAllAwaiters();




        public Task<bool> WaitAsync()
        {
            // CompareExchange with 0 and 0 serves as an atomic read of the disposed flag; it never
            // changes the field.
            if ( Interlocked.CompareExchange( ref _disposeState, 0, 0 ) != 0 ) return __failedTask;

            lock ( _waitingTasksQueue )
            {
                if ( _count > 0 )
                {
                    _count--;
                    return __completedTask;
                }

                var tcs = new TaskCompletionSource<bool>();
                _waitingTasksQueue.Enqueue( tcs );
                return tcs.Task;
            }
        }

        /// <summary>
        /// Exit the semaphore.
        /// </summary>
        /// <returns>The previous count on the semaphore.</returns>
        public int Release()
        {
            if ( Interlocked.CompareExchange( ref _disposeState, 0, 0 ) != 0 )
                ExceptionHelpers.ThrowObjectDisposed( nameof(AsyncSemaphore) );

            var result = _count;

            TaskCompletionSource<bool> toRelease = null;

            lock ( _waitingTasksQueue )
            {
                // A freed slot goes directly to the oldest waiter without touching _count, so the
                // count stays at zero while anyone is queued.
                if ( _waitingTasksQueue.Count > 0 )
                    toRelease = _waitingTasksQueue.Dequeue();
                else if ( _count >= _maxCount )
                    ExceptionHelpers.ThrowSemaphoreFull( "Unable to release: no semaphore slots are taken." );
                else
                    _count++;
            }

            toRelease?.TrySetResult( true );
            return result;
        }


        public int Release( int count )
        {
            if ( Interlocked.CompareExchange( ref _disposeState, 0, 0 ) != 0 )
                ExceptionHelpers.ThrowObjectDisposed( nameof(AsyncSemaphore) );

            if ( count < 0 )
                ExceptionHelpers.ThrowArgumentOutOfRange( nameof(count), "Number of semaphore slots to release must be a non-negative value." );

            if ( count == 0 ) return _count;

            var result = _count;

            Queue<TaskCompletionSource<bool>> toRelease = null;

            lock ( _waitingTasksQueue )
            {
                // The long cast keeps waiters plus free capacity from overflowing int. Example:
                // maximum 3, count 0 and two waiters allow up to 5; Release(4) wakes both waiters
                // and raises the count to 2.
                if ( count > (long)_waitingTasksQueue.Count + _maxCount - _count )
                    ExceptionHelpers.ThrowSemaphoreFull( "Unable to release: no semaphore slots are taken." );

                // Waiters are served before the count grows, and their completion sources are
                // collected so they are completed only after the lock is released.
                while ( count > 0 )
                {
                    if ( _waitingTasksQueue.Count > 0 )
                    {
                        if ( toRelease == null )
                            toRelease = new Queue<TaskCompletionSource<bool>>( count );

                        toRelease.Enqueue( _waitingTasksQueue.Dequeue() );
                    }
                    else
                    {
                        _count++;
                    }

                    count--;
                }
            }

            if ( toRelease != null )
                foreach ( var tcs in toRelease )
                    tcs.TrySetResult( true );

            return result;
        }



        public async Task<AsyncSemaphoreConnectionToken> AcquireConnectionTokenAsync()
        {
            // A false result means the semaphore was disposed before or during the wait; the token
            // then has no semaphore and IsAcquired is false.
            var isAcquired = await WaitAsync().ConfigureAwait(false);
            if ( isAcquired == true )
                return new AsyncSemaphoreConnectionToken( this );
            else
                return new AsyncSemaphoreConnectionToken( null );
        }



        public AsyncSemaphoreConnectionToken AcquireConnectionToken()
        {
            // Blocks the calling thread until the same WaitAsync task finishes, then builds the
            // token as the async version does.
            if ( WaitAsync().ConfigureAwait(false).GetAwaiter().GetResult() == true )
            {
#pragma warning disable HAA0601 // Value type to reference type conversion causing boxing allocation
                return new AsyncSemaphoreConnectionToken( this );
#pragma warning restore HAA0601 // Value type to reference type conversion causing boxing allocation
            }
            else
            {
#pragma warning disable HAA0601 // Value type to reference type conversion causing boxing allocation
                return new AsyncSemaphoreConnectionToken( null );
#pragma warning restore HAA0601 // Value type to reference type conversion causing boxing allocation
            }
        }




        private void CancelAllAwaiters()
        {
            TaskCompletionSource<bool>[] waitingTasksQueue;

            lock ( _waitingTasksQueue )
            {
                waitingTasksQueue = _waitingTasksQueue.ToArray();
                _waitingTasksQueue.Clear();
            }

            // Each cancelled waiter sees false, which AcquireConnectionTokenAsync and AsyncLock
            // turn into an unacquired token.
            foreach ( var tcs in waitingTasksQueue ) tcs.TrySetResult( false );
        }




        public void Dispose()
        {
            // Only the first call moves the state from 0 to 1 and cancels the waiters; later calls
            // do nothing.
            if ( Interlocked.CompareExchange( ref _disposeState, 1, 0 ) == 0 )
                try
                {
                    CancelAllAwaiters();
                }
                finally
                {
                    GC.SuppressFinalize( this );
                }
        }
    }
}
