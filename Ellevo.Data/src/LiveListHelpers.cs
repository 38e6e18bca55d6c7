/*
 * Runs a state-push callback against any live list. If the list implements WithStatePush, the
 * callback goes to the list's own PushState; otherwise it runs at once and the result is Executed.
 * Also supplies empty live lists that carry only a fixed synchronization status, an optional error
 * message and an optional error code; the stable and plain error ones are shared, while
 * WithMessage builds a new one on each call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex.Collections;

namespace Ellevo.Data
{

	public static class LiveListHelpers
	{
		/// <summary>
		/// The callback gets substituteSender in place of the list as its argument, and a null
		/// substitute is rejected before anything runs.
		/// </summary>
		public static StatePushMode TryPushState<T>(this LiveList<T> liveList, StatePushCallback pushCallback, object substituteSender)
		{
			if (substituteSender == null) throw new ArgumentNullException("substituteSender");
			return TryPushState(liveList, _ => pushCallback(substituteSender));
		}

		public static StatePushMode TryPushState<T>(this LiveList<T> liveList, StatePushCallback pushCallback)
		{
			if (pushCallback == null) throw new ArgumentNullException("pushCallback");
			var statePush = liveList as WithStatePush;
			return statePush != null
				? statePush.PushState(pushCallback)
				: RunCallbackAndReturnExecuted();

			// For lists without push support, the callback runs synchronously on the caller's
			// thread with the list as its argument.
			StatePushMode RunCallbackAndReturnExecuted()
			{
				pushCallback(liveList);
				return StatePushMode.Executed;
			}
		}

		public static class EmptyStable<T>
		{
			public static LiveList<T> Value { get; } = new EmptyImpl<T>(SynchronizationStatus.Stable, null, null);
		}

		public static class EmptyError<T>
		{
			public static LiveList<T> WithMessage(string errorMessage, int? errorCode = null)
			{
				return new EmptyImpl<T>(SynchronizationStatus.Error, errorMessage, errorCode);
			}

			public static LiveList<T> Value { get; } = new EmptyImpl<T>(SynchronizationStatus.Error, null, null);
		}

		/// <summary>
		/// Nothing in it ever changes: Items always yields no elements, PropertyChanged ignores
		/// every handler and Refresh does nothing.
		/// </summary>
		sealed class EmptyImpl<T> : LiveList<T>, WithSynchronizationStatus, INotifyPropertyChanged, WithErrorCode, IRefreshable
		{
			public EmptyImpl(SynchronizationStatus status, string errorMessage, int? errorCode)
			{
				Status = status;
				ErrorMessage = errorMessage;
				ErrorCode = errorCode;
			}

			public IEnumerable<T> Items
			{
				get { return EmptyEnumerable<T>.Instance; }
			}

			public SynchronizationStatus Status { get; }

			public string ErrorMessage { get; }

			public int? ErrorCode { get; }

			public event PropertyChangedEventHandler PropertyChanged
			{
				add { }
				remove { }
			}

			public void Refresh()
			{
			}
		}
	}
}
