/*
 * Thin static forwarders that expose the Task.WhenAny, FromResult, Run, Delay and Yield calls
 * under a TaskEx name. Each method passes its arguments straight to the Task method of the same
 * name and returns that result, so behaviour, exceptions and cancellation are exactly those of
 * Task.
 */
using System;
using System.Threading.Tasks;

namespace Ellevo
{
    internal static class TaskEx
    {
        public static Task<Task> WhenAny(params Task[] tasks)
        {
            return Task.WhenAny(tasks);
        }
        public static Task<TResult> FromResult<TResult>(TResult result)
        {
            return Task.FromResult(result);
        }
        public static Task Run(Action action)
        {
            return Task.Run(action);
        }

        public static Task<TResult> Run<TResult>(Func<TResult> function)
        {
            return Task.Run(function);
        }

        /// <summary>
        /// This overload takes an async delegate, so the returned task completes when the inner
        /// Task&lt;TResult&gt; completes, not when the delegate merely returns it.
        /// </summary>
        public static Task<TResult> Run<TResult>(Func<Task<TResult>> function)
        {
            return Task.Run(function);
        }

        public static Task Delay(int millisecondsDelay)
        {
            return Task.Delay(millisecondsDelay);
        }

        /// <summary>
        /// A cancelled token ends the returned task in the Canceled state before the delay runs
        /// out.
        /// </summary>
        public static Task Delay(int millisecondsDelay, System.Threading.CancellationToken token)
        {
            return Task.Delay(millisecondsDelay, token);
        }

        public static Task Delay(TimeSpan delay)
        {
            return Task.Delay(delay);
        }

        public static Task Delay(TimeSpan delay, System.Threading.CancellationToken token)
        {
            return Task.Delay(delay, token);
        }

        /// <summary>
        /// Returns an awaitable rather than a Task, so it can only be awaited and not stored or
        /// combined like the other results.
        /// </summary>
        public static System.Runtime.CompilerServices.YieldAwaitable Yield()
        {
            return Task.Yield();
        }
    }
}
