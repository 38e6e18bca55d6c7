/*
 * Loads the news articles for one fixed page of a source and date window through an asynchronous
 * query, and exposes them as a read-only, observable list. The constructor builds the query and
 * subscribes to its response and property-change events. When a response arrives, the rows are
 * appended under a lock on the list, Count and a Reset collection change are raised, Status
 * becomes Completed, and the query is released. If the query's download status turns to Error, the
 * error text and a Failed status are published instead, and the query is likewise released.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	internal class FixedPageNewsArticlesSource : FixedPageNewsArticles
	{
		#region Data
		/// <summary>
		/// Filled only by the response handler; reads and the append both lock on this list.
		/// </summary>
		private List<FixedPageNewsArticle> _data;
		/// <summary>
		/// Set to null once released, so later disposal calls do nothing.
		/// </summary>
		private AsyncQueryResult<FixedPageNewsArticleData> _queryResult;
		private SynchronizationStatus _status;
		private string _errorMessage;
		#endregion

		public FixedPageNewsArticlesSource(
			GvIpcMarketConnection connection,
			string source,
			string page,
			DateTime from,
			DateTime to,
			int? numOfArticles)
		{
			_data = new List<FixedPageNewsArticle>();
			Source = source;
			Page = page;
			From = from;
			To = to;
			Depth = numOfArticles;


			AsyncQueryWithPredicateCondition<KnownFields> query =
				QueryGenerators.GetNews(connection.Connection)
				.Async
				.Where(row => row.StartDateUtc == new Date(from))
				.Where(row => row.StopDateUtc == new Date(to))
				.Where(row => row.NewsPage == page)
				.Where(row => row.Source == source);

			// The depth condition is added only for a positive count: null, 0 or -3 leaves the
			// query unfiltered by depth, though Depth still stores the given value.
			if(numOfArticles.HasValue && numOfArticles.Value > 0)
			{
				query = query.Where(row => row.Depth == numOfArticles.Value);
			}

			// Every result row becomes a data object tagged with the source and page passed in
			// here.
			_queryResult = query.Select(row => new FixedPageNewsArticleData(source, page)
				{
					Headline = row.Headline, 
					Story = row.Story, 
					Date = row.StoryDateTimeUtc, 
					PrevPage = row.NewsPrevPage,
					NextPage = row.NewsNextPage,
					StoryNumber = row.StoryNumber
				});

			// These subscriptions are removed again in DisposeQueryObject.
			_queryResult.ResponseReceived += OnQueryResultResponseReceived;
			_queryResult.PropertyChanged += OnQueryResultPropertyChanged;
			// Stays None until the response or an error sets Completed or Failed.
			Status = SynchronizationStatus.None;
		}

		#region FixedPageNewsArticles members

		public String Source { get; private set; }

		public String Page { get; private set; }
		
		public DateTime From { get; private set; }
		
		public DateTime To { get; private set; }
		
		public int? Depth { get; private set; }

		public String ErrorMessage
		{
			get
			{
				return _errorMessage;
			}
			set
			{
				_errorMessage = value;
				FirePropertyChanged("ErrorMessage");
			}
		}

		public SynchronizationStatus Status
		{
			get
			{
				return _status;
			}
			set
			{
				_status = value;
				FirePropertyChanged("Status");
			}
		}


		public int Count
		{
			get
			{
				return _data.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return true;
			}
		}

		public FixedPageNewsArticle this[int index]
		{
			get
			{
				lock(_data)
				{
					return _data[index];
				}
			}

			set
			{
				throw new NotImplementedException();
			}
		}
		#endregion

		#region IDisposable members
		public void Dispose()
		{
			// Releases the query if neither handler has already done so.
			lock(this)
			{
				if(_queryResult != null)
				{
					DisposeQueryObject();
				}
			}
		}
		#endregion

		#region Event handlers
		private void OnQueryResultResponseReceived(IAsyncQueryResult<FixedPageNewsArticleData> obj)
		{
			lock(_data)
			{
				// Enumerates every row the query result holds and appends them in one batch.
				_data.AddRange(_queryResult);
			}
			FirePropertyChanged("Count");
			// Reset is raised rather than per-item Add because the whole batch arrives at once.
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			Status = SynchronizationStatus.Completed;
			// Status is published before the query is released, so listeners see Completed while
			// the handler still runs.
			DisposeQueryObject();
		}

		private void OnQueryResultPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// An empty property name signals that all properties changed, so the download status
			// is rechecked in that case too.
			if(e.PropertyName == "DownloadStatus" || String.IsNullOrEmpty(e.PropertyName))
			{
				if(_queryResult.DownloadStatus == DownloadStatus.Error)
				{
					ErrorMessage = _queryResult.ErrorDescription.ToString();
					Status = SynchronizationStatus.Failed;
					DisposeQueryObject();
				}
			}
		}
		#endregion

		#region Helpers
		private void FirePropertyChanged(string property)
		{
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}
		
		private void DisposeQueryObject()
		{
			if(_queryResult != null)
			{
				// Unsubscribing before Dispose keeps the handlers from running against a released
				// query.
				_queryResult.ResponseReceived -= OnQueryResultResponseReceived;
				_queryResult.PropertyChanged -= OnQueryResultPropertyChanged;
				_queryResult.Dispose();
				_queryResult = null;
			}
		}
		#endregion

		#region IList FixedPageNewsArticle members
	    public IEnumerator<FixedPageNewsArticle> GetEnumerator()
	    {
	        lock(_data)
	        {
	            // Returns an enumerator over a copy taken under the lock, so later appends do not
	            // disturb an enumeration in progress.
	            return _data.ToList().GetEnumerator();
	        }
	    }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// This and the other mutating or searching list members throw NotImplementedException.
        /// </summary>
        public bool Remove(FixedPageNewsArticle item)
        {
            throw new NotImplementedException();
        }

		public void Add(FixedPageNewsArticle item)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public void Insert(int index, FixedPageNewsArticle item)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public int IndexOf(FixedPageNewsArticle item)
        {
            throw new NotImplementedException();
        }

        public bool Contains(FixedPageNewsArticle item)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(FixedPageNewsArticle[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region INotifyPropertyChanged members
        public event PropertyChangedEventHandler PropertyChanged;
		#endregion
		
		#region INotifyCollectionChanged members
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		#endregion
	}
}
