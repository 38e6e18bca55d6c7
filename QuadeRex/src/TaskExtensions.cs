/*
 * Adds awaitable cancellation to tasks and wait handles. WithCancellation races a task against a
 * completion source that the token's callback completes, and throws OperationCanceledException if
 * cancellation wins; the original task keeps running. WaitOneAsync moves a blocking wait onto a
 * thread-pool thread and reports through a completion source: true when signalled, false on
 * timeout, cancelled when the token fires.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ellevo;
using QuadeRex.Diagnostics;

namespace QuadeRex
{
    public static class TaskExtensions
    {
        public static async Task<T> WithCancellation<T>(this Task<T > task, CancellationToken cancellationToken)
        {
            var cancelTask = new TaskCompletionSource<bool>();

            // Disposing the registration after the race stops the callback from firing later; a
            // token that is already cancelled runs the callback during Register.
            using ( cancellationToken.Register( source => ( (TaskCompletionSource<bool>)source ).TrySetResult( true ), cancelTask ) )
            {
                if ( task != await TaskEx.WhenAny( new Task[] { task, cancelTask.Task } ) )
                    cancellationToken.ThrowIfCancellationRequested();
            }

            // Reached only when the task itself finished first, so this await returns its result
            // or rethrows its exception without waiting.
            return await task;
        }

        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            var cancelTask = new TaskCompletionSource<bool>();

            using ( cancellationToken.Register( source => ( (TaskCompletionSource<bool>)source ).TrySetResult( true ), cancelTask ) )
            {
                if ( task != await TaskEx.WhenAny( new[] { task, cancelTask.Task } ) )
                    cancellationToken.ThrowIfCancellationRequested();
            }

            await task;
        }

        private static void WaitEventHandleImpl(object state)
        {
            var info = (WaitEventHandleInfo)state;

            // With a token, the wait also watches the token's WaitHandle; without one, a plain
            // WaitOne decides between true and false.
            if ( info.Token.HasValue )
            {
                var cancellationToken = info.Token.Value;
                // An already-cancelled token cancels the task without blocking a thread.
                if ( cancellationToken.IsCancellationRequested )
                {
                    info.CompletionTask.TrySetCanceled();
                    return;
                }

                // WaitAny returns the lowest index among signalled handles, so if both are set the
                // handle wins over cancellation and the result is true.
                switch ( WaitHandle.WaitAny( new[] { info.Handle, cancellationToken.WaitHandle }, info.Timeout ) )
                {
                    case 0:
                        info.CompletionTask.TrySetResult( true );
                        break;
                    case 1:
                        info.CompletionTask.TrySetCanceled();
                        break;
                    case WaitHandle.WaitTimeout:
                        info.CompletionTask.TrySetResult( false );
                        break;
                    default:
                        info.CompletionTask.TrySetException( new Exception( "Invalid wait handle index." ) );
                        break;
                }
            }
            else
            {
                var result = info.Handle.WaitOne( info.Timeout );
                info.CompletionTask.TrySetResult( result );
            }
        }

        public static Task<bool> WaitOneAsync(this WaitHandle waitHandle,
                                              TimeSpan timeoutInterval,
                                              CancellationToken? cancellationToken = null )
        {
            ExceptionHelpers.ThrowIfNull( waitHandle, nameof(waitHandle) );

            var tcs = new TaskCompletionSource<bool>();

            // The wait blocks a thread-pool thread for up to the timeout; Timeout.InfiniteTimeSpan
            // waits with no limit.
            RunThread();
            return tcs.Task;

            void RunThread( ) => ThreadPool.QueueUserWorkItem( WaitEventHandleImpl, new WaitEventHandleInfo( waitHandle, tcs, cancellationToken, timeoutInterval ) );
        }

        /// <summary>
        /// Bundles the handle, completion source, optional token and timeout into the single state
        /// object that QueueUserWorkItem passes to WaitEventHandleImpl.
        /// </summary>
        private sealed class WaitEventHandleInfo
        {
            public readonly WaitHandle                 Handle;
            public readonly TaskCompletionSource<bool> CompletionTask;
            public readonly CancellationToken? Token;
            public readonly TimeSpan           Timeout;

            public WaitEventHandleInfo(WaitHandle                 handle,
                                       TaskCompletionSource<bool> completionTask,
                                       CancellationToken?         token,
                                       TimeSpan                   timeout)
            {
                Handle         = handle;
                CompletionTask = completionTask;
                Token          = token;
                Timeout        = timeout;
            }
        }
    }
}
