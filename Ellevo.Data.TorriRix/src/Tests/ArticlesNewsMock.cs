/*
 * List-backed fake collection of fixed-page articles whose own status follows its items. Add and
 * Insert subscribe to each item's PropertyChanged. When an item reports Status, the collection
 * recomputes an aggregate status and raises Status plus a Reset if that aggregate changed.
 * Structural changes raise collection-changed events and a Count property event so bound lists
 * refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix.Tests
{
	public sealed class ArticlesNewsMock : FixedPageNewsArticles
	{
		private List<Data.FixedPageNewsArticle> _articles;

		/// <summary>
		/// Swapping an item through the indexer moves no event subscriptions and raises no change
		/// event.
		/// </summary>
		public Data.FixedPageNewsArticle this[int index] { get => _articles[index]; set => _articles[index] = value; }

		public ArticlesNewsMock(string source, string page, System.DateTime date)
		{
			_articles = new List<FixedPageNewsArticle>();

			Source = source;
			Page = page;

			From = date;
			To = date;

			// The collection leaves Loading only through OnItemChanged, so a collection that never
			// receives items stays Loading.
			Status = SynchronizationStatus.Loading;

			OnPropertyChanged(nameof(Source));
			OnPropertyChanged(nameof(Page));
			OnPropertyChanged(nameof(From));
			OnPropertyChanged(nameof(To));
		}

		public string Source { get; private set; }

		public string Page { get; private set; }

		public DateTime From { get; private set; }

		public DateTime To { get; private set; }

		public int? Depth { get; private set; }

		public SynchronizationStatus Status { get; private set; }

		public string ErrorMessage { get; private set; }

		public int Count => _articles.Count;

		public bool IsReadOnly => false;

		public event PropertyChangedEventHandler PropertyChanged;
		public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

		private void OnPropertyChanged(string name)
		{
			if (this.PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Subscribing here lets an item's delayed Status change reach the collection's aggregate
		/// status.
		/// </summary>
		public void Add(FixedPageNewsArticle item)
		{
			_articles.Add(item);
			item.PropertyChanged += OnItemChanged;
			if (CollectionChanged != null) 
				CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item));
			OnPropertyChanged(nameof(Count));
		}

		/// <summary>
		/// Any Loading item wins, then any Failed item, and otherwise the result is Success. For
		/// example, statuses {Success, Failed, Loading} give Loading, and once the last item
		/// finishes, {Success, Failed, Success} give Failed.
		/// </summary>
		private void OnItemChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Status))
			{
				var newStatus = _articles.Any(art => art.Status == SynchronizationStatus.Loading)
					? SynchronizationStatus.Loading
					: _articles.Any(art => art.Status == SynchronizationStatus.Failed)
						? SynchronizationStatus.Failed
						: SynchronizationStatus.Success;
				// Events fire only when the aggregate changes, so items that finish while another
				// is still Loading cause no notification.
				if (newStatus != Status)
				{
					Status = newStatus;
					OnPropertyChanged(nameof(Status));
					if (CollectionChanged != null)
						CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
				}
			}
		}

		public void Clear()
		{
			_articles.Clear();
			if (CollectionChanged != null)
				CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
		}

		public bool Contains(Data.FixedPageNewsArticle item) => _articles.Contains(item);

		public void CopyTo(FixedPageNewsArticle[] array, int arrayIndex)
		{
			_articles.CopyTo(array, arrayIndex);
		}

		public void Dispose()
		{
			_articles.DisposeAll();
		}

		public IEnumerator<FixedPageNewsArticle> GetEnumerator() => _articles.GetEnumerator();

		public int IndexOf(FixedPageNewsArticle item) => _articles.IndexOf(item);

		public void Insert(int index, FixedPageNewsArticle item)
		{
			_articles.Insert(index, item);
			item.PropertyChanged += OnItemChanged;
			if (CollectionChanged != null)
				CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Add, item));
			OnPropertyChanged(nameof(Count));
		}

		/// <summary>
		/// Only a successful removal unsubscribes and notifies. An item not in the list returns
		/// false with no events.
		/// </summary>
		public bool Remove(FixedPageNewsArticle item)
		{
			if (_articles.Remove(item))
			{
				item.PropertyChanged -= OnItemChanged;
				if (CollectionChanged != null)
					CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item));
				OnPropertyChanged(nameof(Count));
				return true;
			}
			return false;
		}

		public void RemoveAt(int index)
		{
			// The item is read before removal so it can be unsubscribed and carried in the Remove
			// event.
			var item = _articles[index];
			item.PropertyChanged -= OnItemChanged;
			_articles.RemoveAt(index);
			OnPropertyChanged(nameof(Count));
			if (CollectionChanged != null)
				CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Remove, item));
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
