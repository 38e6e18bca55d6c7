using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// A view of the headers of one live news source: passes on its changes, and says when it is disposed.
	/// </summary>
	internal class NewsArticlesViewLive : NewsArticlesEx
	{
		private NewsHeaderSourceLiveBase _parent;
		private Action _disposed;

		public event PropertyChangedEventHandler PropertyChanged;
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public NewsArticlesViewLive(NewsHeaderSourceLiveBase parent)
		{
			_parent = parent;
			_parent.PropertyChanged += OnParentPropertyChanged;
			_parent.CollectionChanged += OnParentCollectionChanged;
		}

		public void SetOnDisposedAction(Action newDisposedAction)
		{
			_disposed = newDisposedAction;
		}

		private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, e);
			if (e.PropertyName == nameof(Status))
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HaveAllData)));
		}

		private void OnParentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
			CollectionChanged?.Invoke(this, e);
		}

		public void Fetch()
		{
		}

		public bool HaveAllData
		{
			get { return _parent == null || Status != SynchronizationStatus.Loading; }
		}

		public SynchronizationStatus Status
		{
			get { return _parent?.Status ?? SynchronizationStatus.Error; }
		}

		public string ErrorMessage
		{
			get { return _parent?.ErrorMessage; }
		}

		public NewsHeader this[int index]
		{
			get { return _parent?[index]; }
			set { throw new NotImplementedException(); }
		}

		public int Count
		{
			get { return _parent?.Count ?? 0; }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public void Dispose()
		{
			if (_parent != null)
			{
				_parent.PropertyChanged -= OnParentPropertyChanged;
				_parent.CollectionChanged -= OnParentCollectionChanged;
				_parent = null;
				var d = _disposed;
				_disposed = null;
				d?.Invoke();
			}
		}

		public IEnumerator<NewsHeader> GetEnumerator()
		{
			var parent = _parent;
			return (parent == null ? new List<NewsHeader>() : parent.GetAllArticles()).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public void CopyTo(NewsHeader[] array, int arrayIndex)
		{
			var parent = _parent;
			if (parent != null)
				parent.GetAllArticles().CopyTo(array, arrayIndex);
		}

		public int IndexOf(NewsHeader item)
		{
			var parent = _parent;
			return parent == null ? -1 : parent.GetAllArticles().IndexOf(item);
		}

		public bool Contains(NewsHeader item)
		{
			return IndexOf(item) >= 0;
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
	}
}
