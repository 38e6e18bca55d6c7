/*
 * Lets async callers wait for a signal that releases one of them per Set, in the order they began
 * waiting. WaitAsync and Set share a FIFO queue of pending completion sources and a one-shot flag,
 * both guarded by one lock. A Set with nobody waiting latches the flag, and the next WaitAsync
 * consumes it and completes at once. Dispose runs once: it drains the queue and fails each pending
 * wait with ObjectDisposedException, and later WaitAsync or Set calls throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ellevo;
using QuadeRex.Diagnostics;

namespace QuadeRex
{
    public sealed class AsyncAutoResetEvent : IDisposable
    {
        /// <summary>
        /// A single completed task is returned whenever a latched signal is consumed, so that path
        /// allocates nothing.
        /// </summary>
        private static readonly Task __completed = TaskEx.FromResult( true );

        private readonly Queue<TaskCompletionSource<bool>> _waitingTasksQueue = new Queue<TaskCompletionSource<bool>>();
        private          int                               _disposeState      = 0;
        /// <summary>
        /// Holds at most one pending signal: two Sets with no waiters still let only one later
        /// WaitAsync through.
        /// </summary>
        private          bool                              _isSignalled       = false;

        public Task WaitAsync()
        {
            if ( Interlocked.CompareExchange( ref _disposeState, 0, 0 ) != 0 )
                ExceptionHelpers.ThrowObjectDisposed( nameof(AsyncAutoResetEvent) );

            lock ( _waitingTasksQueue )
            {
                if ( _isSignalled )
                {
                    _isSignalled = false;
                    return __completed;
                }
                else
                {
                    var tcs = new TaskCompletionSource<bool>();
                    _waitingTasksQueue.Enqueue( tcs );
                    return tcs.Task;
                }
            }
        }

        public void Set()
        {
            if ( Interlocked.CompareExchange( ref _disposeState, 0, 0 ) != 0 )
                ExceptionHelpers.ThrowObjectDisposed( nameof(AsyncAutoResetEvent) );

            TaskCompletionSource<bool> toRelease = null;

            lock ( _waitingTasksQueue )
            {
                if ( _waitingTasksQueue.Count > 0 )
                    toRelease = _waitingTasksQueue.Dequeue();
                else
                    _isSignalled = true;
            }

            // The waiter is completed outside the lock, so continuations that run inline on this
            // thread never execute while the lock is held.
            toRelease?.TrySetResult( true );
        }

        public void Dispose()
        {
            if ( Interlocked.CompareExchange( ref _disposeState, 1, 0 ) == 0 )
            {
                TaskCompletionSource<bool>[] waitingTasksQueue;

                try
                {
                    lock ( _waitingTasksQueue )
                    {
                        waitingTasksQueue = _waitingTasksQueue.ToArray();
                        _waitingTasksQueue.Clear();
                    }
                }
                finally
                {
                    GC.SuppressFinalize( this );
                }

                foreach ( var tcs in waitingTasksQueue )
                {
                    tcs.SetException( new ObjectDisposedException( nameof(AsyncAutoResetEvent) ) );
                }
            }
        }
    }
}
