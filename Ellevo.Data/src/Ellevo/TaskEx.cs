/*
 * Forwards each call unchanged to the Task method of the same name and overload, adding no
 * behaviour of its own, so results, exceptions and cancellation are those of Task.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Ellevo
{
  /// <summary>
  /// A set of Framework 4.6 Task additions that can be used as drop in replacements of 
  /// the Framework 4.5 methods.
  /// </summary>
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
      return Task.Run<TResult>(function);
    }

    public static Task<TResult> Run<TResult>(Func<Task<TResult>> function)
    {
      // Task.Run unwraps the inner task here, so the returned task completes with the inner task's
      // value rather than a nested Task.
      return Task.Run<TResult>(function);
    }

    public static Task Delay(int millisecondsDelay)
    {
      return Task.Delay(millisecondsDelay);
    }

    /// <summary>
    /// When the token is cancelled first, the returned task ends in the Canceled state.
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

    public static YieldAwaitable Yield()
    {
      return Task.Yield();
    }
  }
}
