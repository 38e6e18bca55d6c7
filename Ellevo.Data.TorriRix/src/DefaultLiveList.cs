/*
 * Exposes the result of an asynchronous query as a live list. The query is created, subscribed to
 * and disposed on a private ThreadPoolSynchronizationContext, and that same object also serves as
 * the lock for disposal state and the handler list. Each response is flattened through the
 * selector into a read-only array, or cleared when the status is not Synchronized.
 * All-properties-changed is then raised outside the lock. Refresh queues a query refresh on the
 * home context and resets the status to Synchronizing. Dispose stops notifications and then blocks
 * until the home context has disposed the query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
	internal static class DefaultLiveList
	{
		public static DefaultLiveList<T, T> FromQuery<T>(Func<IAsyncQueryResult<T>> query)
		{
			// The query result serves directly as a response over IEnumerable<T>, and each element
			// passes through t.AsEnumerable() as the selector.
			return new DefaultLiveList<T, T>(query, t => t.AsEnumerable());
		}
	}

	internal class DefaultLiveList<T, U> : DisposableLiveList<U>, IRefreshable
	{
		private readonly Func<IAsyncQueryResponse<IEnumerable<T>>> _queryGenerator;
		/// <summary>
		/// Doubles as the monitor that guards _isDisposed and _propertyChanged throughout the
		/// class.
		/// </summary>
		private readonly ThreadPoolSynchronizationContext _homeSyncContext = new ThreadPoolSynchronizationContext();
		private readonly Func<T, IEnumerable<U>> _selector;
		private IAsyncQueryResponse<IEnumerable<T>> _query;
		private ReadOnlyArray<U> _items;
		private bool _isDisposed;
		private PropertyChangedEventHandler _propertyChanged;

		public DefaultLiveList(Func<IAsyncQueryResponse<IEnumerable<T>>> queryGenerator, Func<T, IEnumerable<U>> selector)
		{
			_queryGenerator = queryGenerator ?? throw new ArgumentNullException(nameof(queryGenerator));
			_selector = selector ?? throw new ArgumentNullException(nameof(selector));

			// Items is never null: it starts empty and is reset to empty whenever a response is
			// not Synchronized.
			_items = EmptyReadOnlyArray<U>.Instance;

			SetSynchronizingStatus();

			// Query creation is deferred to the home context, so the generator and the
			// ResponseReceived subscription run there rather than on the constructing thread.
			_homeSyncContext.Enqueue(InitiateQueryInHomeSyncContext);
		}
        void InitiateQueryInHomeSyncContext()
		{
			lock (_homeSyncContext)
			{
				if (_isDisposed) return;
			}

			// A null query from the generator is reported as NullReferenceException with this
			// message, raised on the home context.
			_query = _queryGenerator()
					 ?? throw new NullReferenceException(
						 $"Query generator in {nameof(DefaultLiveList)} must produce a valid query instance.");
			_query.ResponseReceived += UpdateFromQueryResponse;
		}

		public IEnumerable<U> Items => _items;

		IEnumerable<U> SynchronizedResult<IEnumerable<U>>.Result => _items;

		public SynchronizationStatus Status { get; private set; }

		public string ErrorMessage { get; private set; }

		public int? ErrorCode { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				lock (_homeSyncContext)
				{
					// Subscriptions made after disposal are silently dropped, so the list holds no
					// new handlers once disposed.
					if (_isDisposed) return;

					_propertyChanged += value;
				}
			}
			remove
			{
				lock (_homeSyncContext)
				{
					_propertyChanged -= value;
				}
			}
		}

		public StatePushMode PushState(StatePushCallback pushCallback)
		{
			lock (_homeSyncContext)
			{
				// The callback runs synchronously while the lock is held and receives this list;
				// the list reports the push as managed.
				if (_isDisposed) throw new ObjectDisposedException(GetType().Name);

				pushCallback(this);
				return StatePushMode.Managed;
			}
		}

		public void Refresh()
		{
			lock (_homeSyncContext)
			{
				if (_isDisposed) throw new ObjectDisposedException(GetType().Name);
			}

			_homeSyncContext.Enqueue(InitiateRefreshInHomeSyncContext);
		}

		void InitiateRefreshInHomeSyncContext()
		{
			PropertyChangedEventHandler onPropertyChanged;
			lock (_homeSyncContext)
			{
				if (_isDisposed) return;
				
				// The lock is released around the query calls and re-entered in finally, so the
				// enclosing lock statement's exit stays balanced, including on the early return
				// below.
				try
				{
					Monitor.Exit(_homeSyncContext);
					switch (_query.DownloadStatus)
					{
						case DownloadStatus.NotConnected:
						case DownloadStatus.ConnectionError:
							// requery may cause unnecessary connection open or error messages
							return;
					}

					_query.Refresh();
					SetSynchronizingStatus();
				}
				finally
				{
					Monitor.Enter(_homeSyncContext);
				}
				// Dispose may have run while the lock was released, so disposal is checked again
				// before handlers are captured.
				if (_isDisposed) return;
				onPropertyChanged = _propertyChanged;
			}

			if (onPropertyChanged != null)
			{
				NotifyPropertyChangedHelpers.RaiseAllPropertiesChanged(onPropertyChanged, this);
			}
		}

		void UpdateFromQueryResponse(IAsyncQueryResponse<IEnumerable<T>> response)
		{
			PropertyChangedEventHandler onPropertyChanged;
			// The same release and re-enter pattern as the refresh path. For example, a
			// Synchronized response with two results, each of which the selector maps to three
			// items, yields six items. ErrorCode is set only when ErrorDescription is a
			// ServerErrorMessage.
			lock (_homeSyncContext)
			{
				if (_isDisposed) return;


				try
				{
					Monitor.Exit(_homeSyncContext);
					var status = response.DownloadStatus.ToSynchronizationStatus();

					if (status == SynchronizationStatus.Synchronized)
					{
						var items = response.GetResult();
						_items = items.SelectMany(_selector).ToReadOnlyArray();
					}
					else
					{
						_items = EmptyReadOnlyArray<U>.Instance;
					}

					Status = status;
					ErrorMessage = response.ErrorDescription?.ToString();
					ErrorCode = (response.ErrorDescription as ServerErrorMessage)?.ErrorCode;
				}
				finally
				{
					Monitor.Enter(_homeSyncContext);
				}
				if (_isDisposed) return;
				onPropertyChanged = _propertyChanged;
			}

			if (onPropertyChanged != null)
			{
				NotifyPropertyChangedHelpers.RaiseAllPropertiesChanged(onPropertyChanged, this);
			}
		}

		private void SetSynchronizingStatus()
		{
			Status = SynchronizationStatus.Synchronizing;
			ErrorMessage = null;
			ErrorCode = null;
		}

		public void Dispose()
		{
			lock (_homeSyncContext)
			{
				// A second call returns early; clearing _propertyChanged stops any later response
				// from notifying old subscribers.
				if (_isDisposed) return;
				_isDisposed = true;
				_propertyChanged = null;
			}

			using var waitObj = new ManualResetEventSlim();
            // Query disposal is handed to the home context, where the query was created, and the
            // event is signalled in finally even if Dispose throws.
            _homeSyncContext.TryExecuteSynchronously(() =>
			{
				try
				{
                    _query?.Dispose();
                    _query = null;
				}
				finally
				{
					waitObj.Set();
				}
			});
            // After 200 ms a warning is traced, and the call then waits without a timeout until
            // disposal completes.
            if (!waitObj.Wait(200))
            {
                TraceExt.TraceWarning(nameof(DefaultLiveList<T, U>), "Wait for query to be disposed in home context is taking too long.");
                waitObj.Wait();
                TraceExt.TraceWarning(nameof(DefaultLiveList<T, U>), "Wait for query to be disposed in home context has completed.");
            }


			GC.SuppressFinalize(this);
		}
	}
}
