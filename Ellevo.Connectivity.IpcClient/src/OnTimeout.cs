/*
 * Runs an action once after a delay unless the object is disposed first, and wraps actions so that
 * their exceptions are swallowed. A one-shot Timer is guarded by a lock. Whichever of the callback
 * or Dispose takes the lock first clears the timer, so the action runs at most once and is never
 * started after Dispose returns.
 */
using System;
using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Implements  action invoke on timeout.
    /// </summary>
    internal class OnTimeout : IDisposable
    {
        private readonly Action _action;

        private Timer _timer;
        private readonly object _lock = new object();

        public OnTimeout(TimeSpan timeout, Action action)
        {
            _action = action;

            // If a short timeout makes the callback fire before _timer is assigned, the callback
            // blocks on this lock and then sees the assigned timer.
            lock (_lock)
            {
                // The period of Infinite makes the timer fire only once, after the timeout in
                // whole milliseconds.
                _timer = new Timer(OnTimerCallback, state: null, dueTime: (long)timeout.TotalMilliseconds, Timeout.Infinite);
            }
        }

        private void OnTimerCallback(object state)
        {
            lock (_lock)
            {
                if (!(_timer is null))
                {
                    _timer.Dispose();
                    _timer = null;

                    // The action runs while the lock is held, so a concurrent Dispose waits until
                    // it finishes. Its exceptions are discarded so they do not escape on the timer
                    // thread.
                    try
                    {
                        _action();
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (!(_timer is null))
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
    }

    internal static class ExceptionIgnorer
    {
        public static Action IgnoreExceptions(this Action action)
        {
            return () =>
            {
                try
                {
                    action();
                }
                catch
                {
                }
            };
        }
    }
}
