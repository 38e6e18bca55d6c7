/*
 * Every member is a one-line expression body that calls the Task method of the same name with the
 * same arguments, so its results, exceptions and cancellation are exactly those of Task.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Ellevo {
	//! Forwards to the static methods of `Task`, so that callers have a single entry point for these operations.
	internal static class TaskEx {

		public static Task<Task> WhenAny(params Task[] tasks)
			=> Task.WhenAny(tasks);

		public static Task<TResult> FromResult<TResult>(TResult result)
			=> Task.FromResult<TResult>(result);

		public static Task Run(Action action)
			=> Task.Run(action);

		public static Task<TResult> Run<TResult>(Func<TResult> function)
			=> Task.Run<TResult>(function);

		/// <summary>
		/// This overload unwraps the inner task, so the returned Task&lt;TResult&gt; completes when
		/// the function's own task completes, not when the function merely returns it.
		/// </summary>
		public static Task<TResult> Run<TResult>(Func<Task<TResult>> function)
			=> Task.Run<TResult>(function);

		public static Task Delay(int millisecondsDelay)
			=> Task.Delay(millisecondsDelay);

		public static Task Delay(int millisecondsDelay, CancellationToken token)
			=> Task.Delay(millisecondsDelay, token);

		public static Task Delay(TimeSpan delay)
			=> Task.Delay(delay);

		public static Task Delay(TimeSpan delay, CancellationToken token)
			=> Task.Delay(delay, token);

		public static YieldAwaitable Yield()
			=> Task.Yield();

	}
}
