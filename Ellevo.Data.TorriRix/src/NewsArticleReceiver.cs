/*
 * Downloads a single news object through a query built by a factory, tracks its synchronization
 * status and error text, and shares it among reference-counted views. The constructor starts the
 * first query at once. The QueryResult_NonLocked setter either settles an already finished query
 * straight away or subscribes to its events. A non-empty response keeps its first item and
 * releases the query. An empty response or an error triggers up to NumOfAttempts re-queries before
 * the status settles on Error. When the last view is disposed, the receiver disposes itself and
 * then calls onEmpty outside its lock.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
	internal abstract class NewsArticleReceiver<T> : LiveObjectBase, IDisposable
	{
		#region	Nested Classes

		/// <summary>
		/// A view forwards the receiver's status properties and change events. Its constructor
		/// counts it as a subscriber, and its first Dispose removes it again.
		/// </summary>
		internal abstract class BaseView: IDisposable
		{
			public event PropertyChangedEventHandler	PropertyChanged;

			protected BaseView(NewsArticleReceiver<T> parent)
			{
				if (parent == null)
					throw new ArgumentNullException("parent");

				Parent = parent;
				Parent.PropertyChanged += OnParentPropertyChanged;
				Parent.OnViewMade();
			}

			protected NewsArticleReceiver<T>	Parent { get; }
			public string StoryNumber { get { return Parent.StoryNumber; } }
			public string Source { get { return Parent.Source; } }
			public SynchronizationStatus Status { get { return Parent.Status; } }
			public string ErrorMessage { get { return Parent.ErrorMessage; } }
			public string DownloadingDescription { get { return Parent.DownloadingDescription; } }

			private	void	OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				// Once the view is disposed, events that are still arriving from the receiver are
				// dropped.
				if (!_disposed)
					PropertyChanged?.Invoke(this, e);
			}


			#region	IDisposable

			public void Dispose()
			{
				try
				{
					if (!_disposed)
					{
						Parent.PropertyChanged -= OnParentPropertyChanged;
						Parent.OnViewDisposed();
					}
				}
				finally
				{
					// The flag is set in finally, so even if OnViewDisposed throws, a repeated
					// Dispose will not decrement the subscriber count twice.
					_disposed = true;
				}
			}

			#endregion


			#region	Private Fields

			private bool _disposed;

			#endregion
		}

		#endregion


		#region	Public Constants

		public const string	DefaultDownloadDescription = "Downloading...";
		public const string	TraceCategory = "NewsArticle";

		#endregion


		#region	Constructor

		protected NewsArticleReceiver(Func<IAsyncQueryResult<T>> queryMaker, string source, string storyNumber, Action onEmpty)
		{
			if (queryMaker == null)
				throw new ArgumentNullException("queryMaker");

			Source = source;
			StoryNumber = storyNumber;
			// The status starts as Synchronizing, so the pending-query branch of the setter raises
			// no change notification at construction.
			Status = SynchronizationStatus.Synchronizing;
			_onEmpty = onEmpty;
			_queryMaker = queryMaker;
			// The query may already be complete. In that case NewsObject and Status are set before
			// the constructor returns.
			QueryResult_NonLocked = _queryMaker();
		}

		#endregion


		#region	Public Properties

		public string Source { get; }
		public string StoryNumber { get; }
		public SynchronizationStatus Status { get; private set; }
		public string ErrorMessage { get; private set; }
		public T NewsObject { get; private set; }
		public string DownloadingDescription
		{
			get { return _downloadDescription ?? DefaultDownloadDescription; }
			protected set
			{
				// Empty text is stored as null, so the getter falls back to
				// DefaultDownloadDescription.
				string	newDescription = value.NullIfEmpty();
				if (!string.Equals(value, _downloadDescription))
				{
					_downloadDescription = newDescription;
					OnPropertyChanged(nameof(DownloadingDescription));
				}
			}
		}

		private IAsyncQueryResult<T> QueryResult_NonLocked
		{
			set
			{
				// The previous query is unsubscribed and disposed before the new one is adopted.
				// Once this receiver is disposed, the setter only releases the old query.
				if (!ReferenceEquals(value, _queryResult))
				{
					if (_queryResult != null)
					{
						_queryResult.ResponseReceived -= OnQueryResponseReceived;
						_queryResult.PropertyChanged -= OnQueryPropertyChanged;
						_queryResult.Dispose();
					}

					if (_disposed)
					{
						_queryResult = null;
					}
					else
					{
						_queryResult = value;
						if (_queryResult != null)
						{
							switch (_queryResult.DownloadStatus)
							{
							case DownloadStatus.Error:
								// A query that has already failed goes straight to Error here,
								// without a re-query.
								SetSyncState(SynchronizationStatus.Error, _queryResult.ErrorDescription?.ToString() ?? "Unknown error");
								break;
							case DownloadStatus.Complete:
								HandleQueryResponse_NonLocked(_queryResult);
								break;
							default:
								// Still running: the receiver waits for ResponseReceived, or for a
								// PropertyChanged that reports an error.
								_queryResult.ResponseReceived += OnQueryResponseReceived;
								_queryResult.PropertyChanged += OnQueryPropertyChanged;
								SetSyncState(SynchronizationStatus.Synchronizing);
								break;
							}
						}
					}
				}
			}
		}

		#endregion


		#region	Private Methods

		private void	HandleQueryResponse_NonLocked(IAsyncQueryResult<T> queryResult)
		{
			T[]	result = queryResult.ToArray();

			// Only the first item is kept. TraceResult logs a warning when more than one arrives.
			if (result.Length >= 1)
			{
				NewsObject = result[0];
				// The query and its factory are dropped before the status becomes Ready, so no
				// later event or retry can change the result.
				StopQuery_NonLocked();
				TraceResult(result);
				SetSyncState(SynchronizationStatus.Ready);
			}
			else
			{
				HandleQueryError_NonLocked(queryResult, "Empty response received.");
			}
		}

		private void	StopQuery_NonLocked()
		{
			QueryResult_NonLocked = null;
			_queryMaker = null;
			DownloadingDescription = null;
		}
		private	bool	TryRequery_NonLocked()
		{
			// After StopQuery_NonLocked the factory is null, so a completed or finally failed
			// receiver never queries again.
			if (_queryMaker == null)
				return false;

			// The counter increments before the check. With NumOfAttempts = 4, failures 1 to 4
			// re-query, shown as "attempt: 2" to "attempt: 5", and the fifth failure returns
			// false.
			if (++_numOfAttempts > NumOfAttempts)
				return false;

			DownloadingDescription = $"{DefaultDownloadDescription} (attempt: {(_numOfAttempts + 1)})";
			QueryResult_NonLocked = _queryMaker();
			return true;
		}
		private void	HandleQueryError_NonLocked(IAsyncQueryResult<T> queryResult, string fallbackErrorMessage)
		{
			if (TryRequery_NonLocked())
				return;

			// The query's own error text wins, with empty text treated as missing. When the query
			// is null, the fallback message is used.
			string	errorMessage = queryResult?.ErrorDescription?.ToString().NullIfEmpty() ?? fallbackErrorMessage;

			StopQuery_NonLocked();
			TraceError(errorMessage);
			SetSyncState(SynchronizationStatus.Error, errorMessage);
		}
		/// <summary>
		/// The reference check ignores late events from replaced queries. The lock serializes
		/// handling with Dispose and with the subscriber bookkeeping.
		/// </summary>
		private void	OnQueryResponseReceived(IAsyncQueryResult<T> sender)
		{
			lock (_lockObj)
			{
				if (ReferenceEquals(sender, _queryResult))
				{
					if (_disposed)
						return; // has been disposed

					HandleQueryResponse_NonLocked(_queryResult);
				}
			}
		}
		private void	OnQueryPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			lock (_lockObj)
			{
				if (ReferenceEquals(sender, _queryResult))
				{
					if (_disposed)
						return; // has been disposed

					// Only a change to Error is handled here. Successful completion arrives
					// through ResponseReceived.
					if (_queryResult.DownloadStatus == DownloadStatus.Error)
						HandleQueryError_NonLocked(_queryResult, "Unknown synchronization error.");
				}
			}
		}

		private	void	TraceResult(T[] result)
		{
			if (result.Length == 1)
				TraceExt.TraceVerbose(TraceCategory, "Received news article, source: " + Source + ", story num: " + StoryNumber);
			else
				TraceExt.TraceWarning(TraceCategory, "Received two or more responses on single news article query, source: " + Source + " story num: " + StoryNumber);
		}
		private	void	TraceError(string errorMessage)
		{
			if (errorMessage != null)
			{
				TraceExt.TraceWarning(TraceCategory, "Received error status for single news article query, source: " + Source + ", story num: " + StoryNumber + ", error message: " + errorMessage);
			}
			else
			{
				TraceExt.TraceWarning(TraceCategory, "Received error status for single news article query, source: " + Source + ", story num: " + StoryNumber);
			}
		}

		/// <summary>
		/// A change of status raises a notification for all properties. If the status is unchanged
		/// but the message differs, only ErrorMessage is raised.
		/// </summary>
		private	void	SetSyncState(SynchronizationStatus status, string errorMessage = null)
		{
			if (status != Status)
			{
				Status = status;
				ErrorMessage = errorMessage;
				OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
			}
			else if (!string.Equals(errorMessage, ErrorMessage))
			{
				ErrorMessage = errorMessage;
				OnPropertyChanged(nameof(ErrorMessage));
			}
		}

		#endregion


		#region	IDisposable

		public void Dispose()
		{
			lock (_lockObj)
			{
				try
				{
					if (!_disposed)
					{
						// OnViewDisposed reads _onEmpty before it calls Dispose, so its callback
						// still runs. A direct Dispose, as done by a forced refresh, never fires
						// onEmpty.
						_onEmpty = null;
						QueryResult_NonLocked = null;
					}
				}
				finally
				{
					_disposed = true;
				}
			}
		}

		#endregion

		#region	friendly members

		protected void OnViewMade()
		{
			lock (_lockObj)
			{
				_numOfSubscribers++;
			}
		}
		protected void OnViewDisposed()
		{
			Action onEmpty = null;
			lock (_lockObj)
			{
				if (_disposed)
					return;

				// Reaching zero disposes this receiver. Any later view disposal returns early on
				// the _disposed check.
				if (--_numOfSubscribers <= 0)
				{
					onEmpty = _onEmpty;
					Dispose();
				}
			}
			// The callback runs after the lock is released. The owner's removal callback takes the
			// owner's own lock, so the two locks are not held at once from here.
			onEmpty?.Invoke();
		}

		#endregion

		#region	Private Fields

		/// <summary>
		/// Maximum number of re-queries after the initial query.
		/// </summary>
		private const int NumOfAttempts = 4;
		private readonly object _lockObj = new object();
		private int _numOfSubscribers;
		private bool _disposed;
		private int	_numOfAttempts;
		private string _downloadDescription;
		private Action _onEmpty;
		private Func<IAsyncQueryResult<T>> _queryMaker;
		private IAsyncQueryResult<T> _queryResult;

		#endregion
	}
}
