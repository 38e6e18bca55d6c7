/*
 * Thin wrappers over Task.WhenAny, FromResult, Run, Delay and Yield that pass their arguments
 * straight through and return the Task result unchanged. Each wrapper carries NoOptimization and
 * NoInlining, so the JIT compiles it as written and every call keeps its own stack frame instead
 * of being folded into the caller. The semaphore, lock, event and cancellation helpers in QuadeRex
 * reach these operations through TaskEx.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace Ellevo
{
    // TaskEx = System.Threading.Tasks.Task helper class
    internal static class TaskEx
    {
        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task<Task> WhenAny(params Task[] tasks)
        {
            // Completes with whichever task finishes first; WithCancellation uses this to race a
            // task against a cancellation signal.
            return Task.WhenAny(tasks);
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task<TResult> FromResult<TResult>( TResult result )
        {
            // Builds the cached completed tasks that the semaphore, lock and event return on their
            // fast paths.
            return Task.FromResult( result );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task Run( Action action )
        {
            return Task.Run( action );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task<TResult> Run<TResult>( Func<TResult> function )
        {
            return Task.Run( function );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task<TResult> Run<TResult>( Func<Task<TResult>> function )
        {
            return Task.Run( function );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task Delay( int millisecondsDelay )
        {
            // Task.Delay accepts -1 as an infinite wait and throws for any other negative value.
            return Task.Delay( millisecondsDelay );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task Delay( int millisecondsDelay, CancellationToken token )
        {
            return Task.Delay( millisecondsDelay, token );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task Delay( TimeSpan delay )
        {
            return Task.Delay( delay );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static Task Delay( TimeSpan delay, CancellationToken token )
        {
            return Task.Delay( delay, token );
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public static YieldAwaitable Yield()
        {
            return Task.Yield();
        }
    }
}
