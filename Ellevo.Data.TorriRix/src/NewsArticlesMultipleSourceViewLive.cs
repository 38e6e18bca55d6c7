using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// The headers of several live news sources as one list, newest first, rebuilt whenever one of them changes.
	/// </summary>
	internal class NewsArticlesMultipleSourceViewLive : NewsArticles
	{
		private List<NewsArticlesEx> _views;
		private List<NewsHeader> _data = new List<NewsHeader>();
		private SynchronizationStatus _status = SynchronizationStatus.Loading;
		private string _errorMessage;
		private Action _onDisposed;

		public event PropertyChangedEventHandler PropertyChanged;
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public NewsArticlesMultipleSourceViewLive(IEnumerable<NewsArticlesEx> views, Action onDisposed)
		{
			_views = new List<NewsArticlesEx>(views);
			foreach (var v in _views)
			{
				v.PropertyChanged += OnViewPropertyChanged;
				v.CollectionChanged += OnViewCollectionChanged;
			}
			_onDisposed = onDisposed;
			Rebuild();
		}

		public void Fetch()
		{
		}

		public bool HaveAllData
		{
			get { return _status != SynchronizationStatus.Loading; }
		}

		public SynchronizationStatus Status
		{
			get { return _status; }
		}

		public string ErrorMessage
		{
			get { return _errorMessage; }
		}

		public NewsHeader this[int index]
		{
			get { return _data[index]; }
			set { throw new NotImplementedException(); }
		}

		public int Count
		{
			get { return _data.Count; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public IEnumerator<NewsHeader> GetEnumerator()
		{
			return _data.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public int IndexOf(NewsHeader item)
		{
			return _data.IndexOf(item);
		}

		public bool Contains(NewsHeader item)
		{
			return _data.Contains(item);
		}

		public void CopyTo(NewsHeader[] array, int arrayIndex)
		{
			_data.CopyTo(array, arrayIndex);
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

		public void Dispose()
		{
			lock (this)
			{
				if (_views == null)
					return;

				foreach (var v in _views)
				{
					v.PropertyChanged -= OnViewPropertyChanged;
					v.CollectionChanged -= OnViewCollectionChanged;
					v.Dispose();
				}
				_views = null;
			}

			var d = _onDisposed;
			_onDisposed = null;
			d?.Invoke();
		}

		private void OnViewPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Status) || string.IsNullOrEmpty(e.PropertyName))
				Rebuild();
		}

		private void OnViewCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			Rebuild();
		}

		private void Rebuild()
		{
			lock (this)
			{
				if (_views == null)
					return;

				_data = _views.Where(v => v.Status != SynchronizationStatus.Error)
					.SelectMany(v => v)
					.OrderByDescending(h => h.Date ?? DateTime.MinValue)
					.ToList();

				if (_views.Any(v => v.Status == SynchronizationStatus.Loading))
					_status = SynchronizationStatus.Loading;
				else if (_views.All(v => v.Status == SynchronizationStatus.Error))
					_status = SynchronizationStatus.Error;
				else
					_status = SynchronizationStatus.Loaded;

				_errorMessage = _status == SynchronizationStatus.Error ? (_views.Select(v => v.ErrorMessage).LastOrDefault(m => m != null) ?? "No data") : null;
			}

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
