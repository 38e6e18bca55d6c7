/*
 * Runs one-shot news header queries and exposes their results as read-only lists.
 * NewsHeaderStaticCollection splits the requested sources into name:page pairs, each with its own
 * query, and puts the remaining names into one shared query. Each query object builds a filtered
 * asynchronous query in Init, copies all rows into its history list when the response arrives, and
 * reports progress through Status. NewsArticlesViewStatic wraps one query object and relays its
 * completion as property and collection-change events. NewsArticlesMultipleSourceViewStatic waits
 * until none of its views is still loading, then merges their headers into one list sorted newest
 * first and releases the views.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Base for a query object: subclasses pass their source condition to Init from their
	/// constructor, and until Init runs Status keeps its default value and no data arrives.
	/// </summary>
	internal abstract class NewsHeaderSourceStatic : INewsArticleSource, IDisposable
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Passed as the Depth value in every query built by Init.
		/// </summary>
		private const int MaxNumberOfHeaders = 3000;
		private NewsUrlFormatter _urlFormatter;
		/// <summary>
		/// Filled once, when the response arrives; the append and indexed reads lock on this list.
		/// </summary>
		private List<NewsHeaderImp> _historyData;
		/// <summary>
		/// Pending query; null before Init and after a response, an error or Dispose.
		/// </summary>
		private AsyncQueryResult<NewsHeaderImp> _queryResult;

		private SynchronizationStatus _status;
		private string _errorMessage;

		private bool _disposed;

		protected NewsHeaderSourceStatic(NewsUrlFormatter urlFormatter)
		{
			_historyData = new List<NewsHeaderImp>();
			_urlFormatter = urlFormatter;
		}

		/// <summary>
		/// Chains conditions onto the query: depth and selectCondition always, then date bounds,
		/// categories and header and body keywords only when given and non-empty. Each row becomes
		/// a NewsHeaderImp that shares this object's URL formatter. Handlers are attached and
		/// Status is set to Loading, so views created from here on wait for Loaded or Error.
		/// </summary>
		protected void Init(
			GvIpcMarketConnection connection,
			NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories,
			DateTime? from, DateTime? to,
			Expression<Func<KnownFields, bool>> selectCondition)
		{
			var q = QueryGenerators.GetNews(connection.Connection).Async
				.Where(row => row.Depth == MaxNumberOfHeaders)
				.Where(selectCondition);

			// A null bound adds no date condition.
			if (from != null)
			{
				q = q.Where(row => row.StartDateUtc == new Date(from.Value));
			}

			if (to != null)
			{
				q = q.Where(row => row.StopDateUtc == new Date(to.Value));
			}

			// An empty category list is treated like null and adds no filter.
			if (categories != null && categories.Any())
			{
				var array = categories.ToArray();
				q = q.Where(NewsHelper.GetCategoriesCondition(array));
			}

			if (headerKeywords != null)
			{
				var keywords = headerKeywords.Keywords.ToArray();
				if (keywords.Length != 0)
				{
					q = q.Where(NewsHelper.GetHeaderKeywordsCondition(keywords, headerKeywords.MatchAll));
				}
			}

			if (bodyKeywords != null)
			{
				var keywords = bodyKeywords.Keywords.ToArray();
				if (keywords.Length != 0)
				{
					q = q.Where(NewsHelper.GetBodyKeywordsCondition(keywords, bodyKeywords.MatchAll));
				}
			}
			_queryResult = q
				.Select(row => new NewsHeaderImp(_urlFormatter)
				{
					Date = row.StoryDateTimeUtc,
					Source = row.Source,
					Headline = row.Headline,
					Page = row.NewsPage,
					ServerStoryDateInternal = row.ServerStoryDate,
					ServerStoryTimeInternal = row.ServerStoryTime,
					StoryNumber = row.StoryNumber,
					RawHRef = row.NewsHRef,
					Categories = row.NewsCategories,
					DataSourceName = row.DataSourceName,
				});

			// Both handlers are removed by DisposeQueryObject, whichever way the query ends.
			_queryResult.ResponseReceived += OnQueryResultResponseReceived;
			_queryResult.PropertyChanged += OnQueryResultPropertyChanged;

			Status = SynchronizationStatus.Loading;
		}

		/// <summary>
		/// Each call returns a new view over the same shared history list; views hold no copy of
		/// the data.
		/// </summary>
		public NewsArticlesEx GetNewsArticles()
		{
			lock (this)
			{
				return new NewsArticlesViewStatic(this);
			}
		}

		/// <summary>
		/// A second call returns at once. Only the pending query is released; the history list
		/// stays readable through existing views.
		/// </summary>
		public void Dispose()
		{
			lock (this)
			{
				if (_disposed) return;
				DisposeQueryObject();
				_disposed = true;
			}
		}

		public string ErrorMessage
		{
			get { return _errorMessage; }
			set
			{
				_errorMessage = value;
				FirePropertyChanged("ErrorMessage");
			}
		}

		public SynchronizationStatus Status
		{
			get { return _status; }
			set
			{
				_status = value;
				FirePropertyChanged("Status");
			}
		}

		/// <summary>
		/// Read without the lock; the list grows only once, when the response adds all rows.
		/// </summary>
		internal int Count
		{
			get { return _historyData.Count; }
		}

		internal NewsHeader this[int index]
		{
			get { lock (_historyData) { return _historyData[index]; } }
		}

		/// <summary>
		/// Copies every row in reverse of the result's enumeration order and releases the query
		/// before setting Loaded, so views reacting to Status already see the full Count.
		/// </summary>
		private void OnQueryResultResponseReceived(IAsyncQueryResult<NewsHeaderImp> obj)
		{
			lock (_historyData) { _historyData.AddRange(_queryResult.Reverse()); }
			DisposeQueryObject();
			Status = SynchronizationStatus.Loaded;
		}

		/// <summary>
		/// Only a download error is handled here; success comes through ResponseReceived. The
		/// message is set before Status so views that announce ErrorMessage on Error find it
		/// filled.
		/// </summary>
		private void OnQueryResultPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "DownloadStatus"
			    && _queryResult.DownloadStatus == DownloadStatus.Error)
			{
				ErrorMessage = _queryResult.ErrorDescription.ToString();
				Status = SynchronizationStatus.Error;
				DisposeQueryObject();
			}
		}

		/// <summary>
		/// Handlers are removed before disposing so no late event runs on the released query;
		/// nulling the field makes later calls do nothing.
		/// </summary>
		private void DisposeQueryObject()
		{
			if (_queryResult != null)
			{
				_queryResult.ResponseReceived -= OnQueryResultResponseReceived;
				_queryResult.PropertyChanged -= OnQueryResultPropertyChanged;
				_queryResult.Dispose();
				_queryResult = null;
			}
		}

		private void FirePropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}
	}

	/// <summary>
	/// Query object for plain source names, all matched by one combined source condition.
	/// </summary>
	internal class NewsHeaderMultipleSourceStatic : NewsHeaderSourceStatic
	{
		public NewsHeaderMultipleSourceStatic(
			GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter,
			IEnumerable<String> sources, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, DateTime? from, DateTime? to)
			: base (urlFormatter)
		{
			string[] sourcesArray = NewsHelper.MakeSourcesArray(sources);
			Init(connection, headerKeywords, bodyKeywords, categories, from, to, NewsHelper.GetSourcesCondition(sourcesArray));
		}
	}

	/// <summary>
	/// Query object limited to exactly one source and one page.
	/// </summary>
	internal class NewsHeaderSourceAndPageStatic : NewsHeaderSourceStatic
	{
		public NewsHeaderSourceAndPageStatic(
			GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter,
			string source, string page, 
			NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, DateTime? from, DateTime? to)
			: base (urlFormatter)
		{
			Expression<Func<KnownFields, bool>> selectCondition = row => row.Source == source && row.NewsPage == page;
			Init(connection, headerKeywords, bodyKeywords, categories, from, to, selectCondition);
		}
	}

	/// <summary>
	/// Read-only list view over one query object's history, listening to the parent only until it
	/// reaches Loaded or Error.
	/// </summary>
	internal class NewsArticlesViewStatic : NewsArticlesEx
	{
		private NewsHeaderSourceStatic _parent;
		private Action _disposed;

		private SynchronizationStatus _status;
		private bool _haveAllData;

		public event PropertyChangedEventHandler PropertyChanged;
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public NewsArticlesViewStatic(NewsHeaderSourceStatic parent)
		{
			_parent = parent;
			_parent.PropertyChanged += OnParentPropertyChanged;
			_status = _parent.Status;
			// If the parent has already finished, the view starts complete and expects no further
			// Status events.
			_haveAllData = _status == SynchronizationStatus.Loaded || _status == SynchronizationStatus.Error;
		}

		public void SetOnDisposedAction(Action newDisposedAction)
		{
			_disposed = newDisposedAction;
		}

		/// <summary>
		/// On Loaded, Count and a Reset are raised before Status so listeners redraw the full list;
		/// Error raises no collection change. Status is copied last, so a listener reacting to it
		/// already sees HaveAllData true.
		/// </summary>
		private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Status")
			{
				switch (_parent.Status)
				{
					case SynchronizationStatus.Loaded:
						HaveAllData = true;
						FirePropertyChanged("Count");

						if (CollectionChanged != null)
							CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

						_parent.PropertyChanged -= OnParentPropertyChanged;

						break;
					case SynchronizationStatus.Error:
						HaveAllData = true;
						_parent.PropertyChanged -= OnParentPropertyChanged;
						break;
				}
				Status = _parent.Status;
			}
		}

		private void FirePropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}

		/// <summary>
		/// Nothing to fetch: all data comes from the single query.
		/// </summary>
		public void Fetch()
		{
		}

		public bool HaveAllData
		{
			get { return _haveAllData; }
			set
			{
				_haveAllData = value;
				FirePropertyChanged("HaveAllData");
			}
		}

		public SynchronizationStatus Status
		{
			get { return _status; }
			// On Error, ErrorMessage is announced too, since it is read through from the parent.
			set
			{
				_status = value;
				FirePropertyChanged("Status");
				if (_status == SynchronizationStatus.Error)
				{
					FirePropertyChanged("ErrorMessage");
				}
			}
		}

		public string ErrorMessage
		{
			get
			{
				if (_parent != null)
				{
					return _parent.ErrorMessage;
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Returns null after Dispose; otherwise index must be below Count or the list throws.
		/// </summary>
		public NewsHeader this[int index]
		{
			get
			{
				if (_parent == null) return null;
				return _parent[index];
			}
			set { throw new NotImplementedException(); }
		}

		public int Count
		{
			get { return _parent == null ? 0 : _parent.Count; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		/// <summary>
		/// Detaches from the parent and runs the disposed action at most once; the action is
		/// cleared before it runs, so a nested Dispose does not repeat it. Afterwards Count is 0.
		/// </summary>
		public void Dispose()
		{
			if (_parent != null)
			{
				_parent.PropertyChanged -= OnParentPropertyChanged;
				_parent = null;
				if (_disposed != null)
				{
					var d = _disposed;
					_disposed = null;
					d();
				}
			}
		}

		public IEnumerator<NewsHeader> GetEnumerator()
		{
			for (int i = 0; i < Count; i++)
				yield return this[i];
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Copies only what fits between arrayIndex and the array's end; e.g. Count 5, length 4,
		/// arrayIndex 1 copies three items.
		/// </summary>
		public void CopyTo(NewsHeader[] array, int arrayIndex)
		{
			for (int i = 0; i < Count && arrayIndex + i < array.Length; i++)
			{
				array[arrayIndex + i] = this[i];
			}
		}

		public bool Remove(NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public void Add(NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public void Clear()
		{
			throw new NotImplementedException();
		}

		public void Insert(int index, NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotImplementedException();
		}

		public int IndexOf(NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public bool Contains(NewsHeader item)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Combines several single-source views into one list that becomes available only when all of
	/// them have finished.
	/// </summary>
	internal class NewsArticlesMultipleSourceViewStatic : NewsArticles
	{
		private bool _haveAllData;
		private List<NewsArticlesEx> _views;
		private List<NewsHeader> _data;
		private SynchronizationStatus _status;
		private string _errorMessage;

		private Action _onDisposed;

		public event PropertyChangedEventHandler PropertyChanged;
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public NewsArticlesMultipleSourceViewStatic(IEnumerable<NewsArticlesEx> views, Action onDisposed)
		{
			// Only views still loading are subscribed; finished ones are picked up by the
			// CheckSources call below.
			_views = new List<NewsArticlesEx>(views);
			foreach (var v in _views)
			{
				if (v.Status == SynchronizationStatus.Loading)
				{
					((INotifyPropertyChanged)v).PropertyChanged += OnViewPropertyChanged;
				}
			}
			_onDisposed = onDisposed;
			CheckSources();
		}

		public void Fetch()
		{
		}

		public bool HaveAllData
		{
			get { return _haveAllData; }
			set
			{
				_haveAllData = value;
				FirePropertyChanged("HaveAllData");
			}
		}

		public SynchronizationStatus Status
		{
			get { return _status; }
			private set
			{
				// Equal values raise no event, so repeated checks stay quiet.
				if (_status == value) return;
				_status = value;
				FirePropertyChanged("Status");
			}
		}

		public string ErrorMessage
		{
			get { return _errorMessage; }
			set
			{
				if (_errorMessage == value) return;
				_errorMessage = value;
				FirePropertyChanged("ErrorMessage");

			}
		}

		public NewsHeader this[int index]
		{
			get { return _data == null ? null : _data[index]; }
			set { throw new NotImplementedException(); }
		}

		public int Count
		{
			get { return _data == null ? 0 : _data.Count; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public IEnumerator<NewsHeader> GetEnumerator()
		{
			if (_data != null)
				foreach (var d in _data)
					yield return d;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private void DisposeViews()
		{
			if (_views != null)
			{
				foreach (var v in _views)
				{
					((INotifyPropertyChanged)v).PropertyChanged -= OnViewPropertyChanged;
					v.Dispose();
				}
				_views = null;
			}
		}

		public void Dispose()
		{
			DisposeViews();
			if (_onDisposed != null)
			{
				var d = _onDisposed;
				_onDisposed = null;
				d();
			}
		}

		private void OnViewPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only NewsArticlesViewStatic senders are handled; once a view leaves Loading it is
			// unsubscribed and the merge is tried again.
			var view = sender as NewsArticlesViewStatic;
			if (view != null)
			{
				if (e.PropertyName == "Status" && view.Status != SynchronizationStatus.Loading)
				{
					view.PropertyChanged -= OnViewPropertyChanged;
					CheckSources();
				}
			}
		}

		private static DTComparer _dtComparer = new DTComparer();

		/// <summary>
		/// Orders newest date first, then higher Id first among equal dates; e.g. 11:00 sorts
		/// before 10:00 because CompareTo gives a negative result that is negated. Because each Id
		/// differs, two distinct items never compare equal, so equal dates never collide as
		/// dictionary keys.
		/// </summary>
		private class DTComparer : IComparer<DTItem>
		{
			public int Compare(DTItem x, DTItem y)
			{
				var v = x.Date.CompareTo(y.Date);
				if (v == 0) v = x.Id.CompareTo(y.Id);
				return v == 0 ? -1 : v * -1;
			}
		}

		private struct DTItem
		{
			public DateTime Date;
			public uint Id;
		}
		/// <summary>
		/// Shared by all instances and incremented for each added item, giving every merged item
		/// its own key.
		/// </summary>
		private static uint __itemId = 0;

		/// <summary>
		/// Does nothing once Loaded or Error, and stops at the first view still loading. If every
		/// view failed, including when there are no views at all, the last error message or "No
		/// data" becomes the error. Otherwise rows from the successful views are merged, the views
		/// are released, and Count, HaveAllData and a Reset follow the Loaded status.
		/// </summary>
		private void CheckSources()
		{
			if (_views == null) return;
			if (Status == SynchronizationStatus.Loaded || Status == SynchronizationStatus.Error) return;
			int errorCount = 0;
			string lastError = null;
			foreach (var v in _views)
			{
				if (v.Status == SynchronizationStatus.Loading)
					return;
				if (v.Status == SynchronizationStatus.Error)
				{
					++errorCount;
					lastError = v.ErrorMessage;
				}
			}

			if (errorCount == _views.Count)
			{
				ErrorMessage = lastError ?? "No data";
				Status = SynchronizationStatus.Error;
				return;
			}

			var newData = new SortedDictionary<DTItem, NewsHeader>(_dtComparer);
			foreach (var v in _views)
			{
				if (v.Status != SynchronizationStatus.Error && v.Status != SynchronizationStatus.Loading)
				{
					foreach (var itm in v)
					{
						// A header without a date is keyed by the current local time.
						newData.Add(new DTItem { Date = itm.Date ?? DateTime.Now, Id = __itemId++ }, itm);
					}
				}
			}
			// Views are released only after their items have been copied into newData.
			DisposeViews();
			_data = new List<NewsHeader>(newData.Values);
			Status = SynchronizationStatus.Loaded;
			FirePropertyChanged("Count");
			HaveAllData = true;

			var cc = CollectionChanged;
			if (cc != null)
				cc(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

		}

		private void FirePropertyChanged(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}

		public bool Remove(NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public void Add(NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public void Clear()
		{
			throw new NotImplementedException();
		}

		public void Insert(int index, NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public void RemoveAt(int index)
		{
			throw new NotImplementedException();
		}

		public int IndexOf(NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public bool Contains(NewsHeader item)
		{
			throw new NotImplementedException();
		}

		public void CopyTo(NewsHeader[] array, int arrayIndex)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Gives each source of the form name:page its own query; anything else, including names
	/// without a colon, with several colons or with an empty side, joins one combined query. For
	/// example "X:P1" queries source X on page P1, while "Y" and "A:B:C" go to the combined query.
	/// </summary>
	internal class NewsHeaderStaticCollection : BaseNewsHeaderCollection
	{
		public NewsHeaderStaticCollection(
			GvIpcMarketConnection connection, NewsUrlFormatter urlFormatter,
			IEnumerable<string> sources, NewsKeywords headerKeywords, NewsKeywords bodyKeywords, IEnumerable<string> categories, DateTime? from, DateTime? to,
			Action onEmptyAction)
			: base(onEmptyAction)
		{
			var sourcesArray = NewsHelper.MakeSourcesArray(sources);
			var restSources = new List<string>();
			foreach (var s in sourcesArray)
			{
				var parts = s.Split(':');
				if (parts != null && parts.Length == 2
				    && !string.IsNullOrEmpty(parts[0])
				    && !string.IsNullOrEmpty(parts[1]))
				{
					Sources.Add(new NewsHeaderSourceAndPageStatic(connection, urlFormatter, parts[0], parts[1], headerKeywords, bodyKeywords, categories, from, to));
				}
				else
				{
					restSources.Add(s);
				}
			}
			// The combined query is created only when some source was left over.
			if (restSources.Count > 0)
			{
				Sources.Add(new NewsHeaderMultipleSourceStatic(connection, urlFormatter, restSources, headerKeywords, bodyKeywords, categories, from, to));
			}
		}

		/// <summary>
		/// Views from all query objects are merged by NewsArticlesMultipleSourceViewStatic.
		/// </summary>
		protected override NewsArticles MakeMultipleSourceView(IEnumerable<NewsArticlesEx> sources, Action onViewDisposed)
		{
			return new NewsArticlesMultipleSourceViewStatic(sources, onViewDisposed);
		}
	}
}
