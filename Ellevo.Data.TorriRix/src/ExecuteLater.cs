/*
 * Runs an action once after a delay in milliseconds, optionally on a SynchronizationContext. An
 * instance keeps a single timer in _timer and replaces it on each Execute call, so repeated calls
 * restart the countdown and only the latest action runs. The static ExecuteSend and ExecutePost
 * helpers start an independent one-shot timer per call and return it. They run the action through
 * Send, which blocks until it finishes, or Post, which only queues it.
 */
using System;
using System.Threading;

namespace Ellevo.Data.TorriRix
{
	class ExecuteLater
	{
		private Timer _timer;
		private int _interval;

		public ExecuteLater(int interval)
		{
			_interval = interval;
		}

		public void Execute(Action action)
		{
			// Captured on the calling thread so the action later runs there; with no context it
			// runs on the timer's thread-pool thread.
			SynchronizationContext context = SynchronizationContext.Current;
			var stateCallback = new TimerCallback(state =>
			{
				// Without a context SafePost calls OnTimerTick directly, so an exception from the
				// action is swallowed here instead of escaping the timer thread.
				try
				{
					SafePost(context, OnTimerTick, action);
				}
				catch
				{
				}
			});

			// Cancels a pending timer first; with an interval of 300, Execute(a) at 0 ms then
			// Execute(b) at 100 ms drops a and runs b at about 400 ms.
			SafeDispose(ref _timer);
			// Created disarmed and then started, so _timer is assigned before any tick can read
			// it; the period of -1 makes it fire once.
			_timer = new Timer(stateCallback, null, Timeout.Infinite, -1);
			_timer.Change(_interval, -1);
		}

		private void OnTimerTick(object state)
		{
			// A null timer means this tick was already handled, so the action is not run a second
			// time.
			if (_timer == null)
			{
				return;
			}

			_timer.Dispose();
			_timer = null;
			var a = (Action)state;
			a();
		}

		/// <summary>
		/// Returns true only when it nulled a live reference, so a second call on the same variable
		/// returns false.
		/// </summary>
		private static bool SafeDispose(ref Timer timer)
		{
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Exceptions raised through the context are swallowed, but without a context the callback
		/// runs inline and its exceptions reach the caller.
		/// </summary>
		private static void SafeSend(SynchronizationContext context, SendOrPostCallback contextCallback, object state = null)
		{
			if (context != null)
			{
				try
				{
					context.Send(contextCallback, state);
				}
				catch
				{
				}
			}
			else
			{
				contextCallback(state);
			}
		}

		private static void SafePost(SynchronizationContext context, SendOrPostCallback contextCallback, object state = null)
		{
			if (context != null)
			{
				try
				{
					context.Post(contextCallback, state);
				}
				catch
				{
				}
			}
			else
			{
				contextCallback(state);
			}
		}

		/// <summary>
		/// Executes the action 'interval' milliseconds later. The action will get executed on the context that is current when this method is called.
		/// </summary>
		public static Timer ExecuteSend(int interval, Action action)
		{
			return ExecuteSend(interval, action, SynchronizationContext.Current);
		}

		/// <summary>
		/// Executes the action 'interval' milliseconds later in the given context.
		/// </summary>
		public static Timer ExecuteSend(int interval, Action action, SynchronizationContext context)
		{
			if (interval < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be a non-negative value.");
			}
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			// A zero interval starts no timer and returns null, and callers must allow for that;
			// without a context the action runs before the method returns.
			if (interval == 0)
			{
				if (context != null)
				{
					SafeSend(context, state => action(), null);
				}
				else
				{
					action();
				}
				return null;
			}

			Timer timer = null;
			TimerCallback stateCallback = null;
			if (context != null)
			{
				SendOrPostCallback contextCallback = state => action();
				stateCallback = state =>
				{
					// The closure reads the local timer, already assigned because the timer starts
					// disarmed; SafeDispose lets only the first callback run the action.
					if (SafeDispose(ref timer))
					{
						SafeSend(context, contextCallback);
					}
				};
			}
			else
			{
				stateCallback = state =>
				{
					if (SafeDispose(ref timer))
					{
						action();
					}
				};
			}

			timer = new Timer(stateCallback, null, Timeout.Infinite, -1);
			timer.Change(interval, -1);
			return timer;
		}

		/// <summary>
		/// Executes the action 'interval' milliseconds later. The action will get executed on the context that is current when this method is called.
		/// </summary>
		public static Timer ExecutePost(int interval, Action action)
		{
			return ExecutePost(interval, action, SynchronizationContext.Current);
		}

		/// <summary>
		/// Executes the action 'interval' milliseconds later in the given context.
		/// </summary>
		public static Timer ExecutePost(int interval, Action action, SynchronizationContext context)
		{
			if (interval < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be a non-negative value.");
			}
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			if (interval == 0)
			{
				if (context != null)
				{
					// Post only queues the action, so even with a zero interval it may run after
					// this method returns.
					SafePost(context, state => action(), null);
				}
				else
				{
					action();
				}
				return null;
			}

			Timer timer = null;
			TimerCallback stateCallback = null;
			if (context != null)
			{
				SendOrPostCallback contextCallback = state => action();
				stateCallback = state =>
				{
					if (SafeDispose(ref timer))
					{
						SafePost(context, contextCallback);
					}
				};
			}
			else
			{
				stateCallback = state =>
				{
					if (SafeDispose(ref timer))
					{
						action();
					}
				};
			}

			timer = new Timer(stateCallback, null, Timeout.Infinite, -1);
			timer.Change(interval, -1);
			return timer;
		}
	}
}
