/*
 * A base for live news header sources that wraps a live query result set by a subclass. It
 * forwards the result's collection changes as its own. It turns the result's download status into
 * Loaded or Error with a message. Count and the indexer read through to the result, returning 0 or
 * null until it exists.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	abstract class NewsHeaderSourceLiveBase : INewsHeaderSourceEx, INotifyPropertyChanged, INotifyCollectionChanged
	{
		protected LiveCollectionQueryResult<KnownFields, long?, NewsHeaderImp> _liveData;

		public event PropertyChangedEventHandler PropertyChanged;
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		protected readonly NewsUrlFormatter _urlFormatter;

		/// <summary>
		/// Shared by every instance in the process and incremented atomically, so the first read
		/// returns 1 and no two reads return the same value.
		/// </summary>
		private static long __nextStoryId;

		protected static long? NextStoryId
		{
			get { return Interlocked.Increment(ref __nextStoryId); }
		}

		protected bool _disposed = false;

		public NewsHeaderSourceLiveBase(NewsUrlFormatter urlFormatter)
		{
			_urlFormatter = urlFormatter;
		}

		#region implementation

		SynchronizationStatus _syncStatus;
		public SynchronizationStatus Status
		{
			get { return _syncStatus; }
			set
			{
				// Notification is raised only on an actual change, so setting the same status
				// twice notifies once.
				if (_syncStatus != value)
				{
					_syncStatus = value;

					PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
				}
			}
		}

		string _errorMessage;
		public string ErrorMessage
		{
			get { return _errorMessage; }
			set
			{
				if (_errorMessage != value)
				{
					_errorMessage = value;

					PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
				}
			}
		}

		public int Count
		{
			get { return _liveData?.Count ?? 0; }
		}

		public NewsHeader this[int index]
		{
			get { return _liveData?[index]; }
		}

		public void Dispose()
		{
			// Only the first call detaches the handlers and disposes the result; further calls do
			// nothing.
			lock (this)
			{
				if (!_disposed)
				{
					_liveData.PropertyChanged -= OnLiveDataPropertyChanged;
					_liveData.CollectionChanged -= OnLiveDataCollectionChanged;
					_liveData.Dispose();

					_disposed = true;
				}
			}
		}

		public List<NewsHeader> GetAllArticles()
		{
			// Copies the current items, so later live updates do not change the returned list.
			return new List<NewsHeader>(_liveData);
		}

		public NewsArticlesEx GetNewsArticles()
		{
			return new NewsArticlesViewLive(this);
		}

		#endregion

		#region handlers

		protected void OnLiveDataCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			CollectionChanged?.Invoke(this, e);
		}

		protected void OnLiveDataPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reacts only to a DownloadStatus change that has reached Complete or Error;
			// in-progress states leave Status at Loading. Status is set before ErrorMessage, so a
			// handler reacting to the Error status still sees the previous message.
			bool bFound = NotifyPropertyChangedHelpers.MatchesWith(DownloadStatusPropertyArgs.DownloadStatus, e, true);
			bool bCheck = _liveData.DownloadStatus == DownloadStatus.Complete || _liveData.DownloadStatus == DownloadStatus.Error;

			if (bFound && bCheck)
			{
				if (_liveData.DownloadStatus == DownloadStatus.Error)
				{
					Status = SynchronizationStatus.Error;
					ErrorMessage = _liveData.ErrorDescription.ToString();
				}
				else
				{
					Status = SynchronizationStatus.Loaded;
				}
			}
		}

		#endregion
	}
}
