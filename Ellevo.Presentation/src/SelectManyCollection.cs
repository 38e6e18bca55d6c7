/*
 * Concatenates child collections into one observable sequence of T. It watches a list of source
 * objects held by a parent, reads an IEnumerable<T> from a dependency property on each source, and
 * enumerates all children in source order. Replacing the parent's list rebuilds everything with a
 * Reset; adding or removing a source raises Add or Remove carrying that child's items; replacing a
 * child's property value raises Reset; and each child collection's own changes are re-raised with
 * indices shifted by the number of items in the children ahead of it. _propertyMap, _collectionMap
 * and _stackOrder stay in step, keyed by source object.
 */
using QuadeRex.Collections;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System;
using System.ComponentModel;

namespace Ellevo.Presentation
{
	/// <summary>
	/// Combine collections into an enumerable stream that will update as child collections update.
	/// </summary>
	public sealed class SelectManyCollection<T> : IDisposable, IEnumerable<T>, INotifyCollectionChanged
	{
		private readonly DependencyProperty _collectionProperty;
		/// <summary>
		/// Never holds null: a missing or non-enumerable property value is stored as an empty
		/// sequence.
		/// </summary>
		private readonly Dictionary<DependencyObject, IEnumerable<T>> _collectionMap = new Dictionary<DependencyObject, IEnumerable<T>>();
		private readonly Dictionary<DependencyObject, ActiveProperty<DependencyObject, IEnumerable<T>>> _propertyMap = new Dictionary<DependencyObject, ActiveProperty<DependencyObject, IEnumerable<T>>>();
		/// <summary>
		/// Insertion order of sources; both the enumeration order and every index offset are
		/// derived from it.
		/// </summary>
		private readonly List<DependencyObject> _stackOrder = new List<DependencyObject>();
		private readonly IPropertyValue<IEnumerable<DependencyObject>> _propertyListener;

		/// <summary>
		/// Occurs when the collection changes.
		/// </summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public SelectManyCollection(DependencyObject parent, DependencyProperty itemsSourceProperty, DependencyProperty collectionProperty)
		{
			// Watches the parent's source-list property; a new list triggers a full rebuild in
			// OnItemsSourceValueChanged.
			var propertyListener = new ActiveProperty<DependencyObject, IEnumerable<DependencyObject>>(parent, itemsSourceProperty);
			propertyListener.ValueChanged += OnItemsSourceValueChanged;

			_propertyListener = propertyListener;
			_collectionProperty = collectionProperty;

			// initial value
			var itemsSource = propertyListener.Value;
			// CollectionChanged has no subscribers while the constructor runs, so this initial
			// build raises no Reset.
			UpdateCollection(itemsSource);

			if (itemsSource is INotifyCollectionChanged)
			{
				(itemsSource as INotifyCollectionChanged).AddCollectionChangedHandler(OnItemsSourceCollectionChanged);
			}
		}

		/// <summary>
		/// The source list is read through sourceGetter from a named property of an
		/// INotifyPropertyChanged parent.
		/// </summary>
		public SelectManyCollection(INotifyPropertyChanged parent, string sourcePropertyName, Func<INotifyPropertyChanged, IEnumerable<DependencyObject>> sourceGetter, DependencyProperty collectionProperty)
		{
			var propertyListener = new NotifyProperty<INotifyPropertyChanged, IEnumerable<DependencyObject>>(parent, sourcePropertyName, sourceGetter);
			propertyListener.ValueChanged += OnItemsSourceValueChanged;

			_propertyListener = propertyListener;
			_collectionProperty = collectionProperty;

			// initial value
			var itemsSource = propertyListener.Value;
			UpdateCollection(itemsSource);

			if (itemsSource is INotifyCollectionChanged)
			{
				(itemsSource as INotifyCollectionChanged).AddCollectionChangedHandler(OnItemsSourceCollectionChanged);
			}
		}

		/// <summary>
		/// Adds every source without events, then raises one Reset; a null list counts as empty.
		/// Existing entries are not cleared here, so callers run ClearItemsSource first.
		/// </summary>
		private void UpdateCollection(IEnumerable<DependencyObject> itemsSource)
		{
			foreach (var item in itemsSource ?? Enumerable.Empty<DependencyObject>())
			{
				AddItemsSource(item, false);
			}

			if (CollectionChanged != null)
			{
				var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
				CollectionChanged(this, e);
			}
		}

		/// <summary>
		/// Handles an ItemsSource being added
		/// </summary>
		private void AddItemsSource(DependencyObject itemsSource, bool fireCollectionChanged = true)
		{
			// A watcher per source reports replacement of the whole child collection;
			// Dictionary.Add throws if the same source is added twice.
			var propertyWatcher = new ActiveProperty<DependencyObject, IEnumerable<T>>(itemsSource, _collectionProperty);
			propertyWatcher.ValueChanged += OnSelectManyPropertyChanged;
			_propertyMap.Add(itemsSource, propertyWatcher);

			var collection = itemsSource.GetValue(_collectionProperty) as IEnumerable<T> ?? Enumerable.Empty<T>();
			if (collection is INotifyCollectionChanged)
			{
				(collection as INotifyCollectionChanged).AddCollectionChangedHandler(OnSelectManyCollectionChanged);
			}

			// Taken before the maps change, so it is the total item count already present and the
			// flat index where the new child's items start; with children of 2 and 3 items, before
			// is 5.
			var before = this.Count();

			_collectionMap.Add(itemsSource, collection);
			_stackOrder.Add(itemsSource);

			if (fireCollectionChanged && CollectionChanged != null)
			{
				// The child is copied with ToList because the event arguments need a list; an
				// empty child still produces an Add with no items.
				var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, collection.ToList(), before);
				CollectionChanged(this, e);
			}
		}

		/// <summary>
		/// Handles an ItemsSource being removed
		/// </summary>
		private void RemoveItemsSource(DependencyObject itemsSource, bool fireCollectionChanged = true)
		{
			var propertyWatcher = _propertyMap[itemsSource];
			propertyWatcher.ValueChanged -= OnSelectManyPropertyChanged;
			propertyWatcher.Dispose();

			var collection = _collectionMap[itemsSource];
			if (collection is INotifyCollectionChanged)
			{
				(collection as INotifyCollectionChanged).RemoveCollectionChangedHandler(OnSelectManyCollectionChanged);
			}

			// The position is read before removal; the items of all children ahead of it give the
			// start index. Removing the third source after children of 2 and 3 items yields 5.
			var before = ItemsBeforeItemsSource(_stackOrder.IndexOf(itemsSource));

			_propertyMap.Remove(itemsSource);
			_collectionMap.Remove(itemsSource);
			_stackOrder.Remove(itemsSource);

			if (fireCollectionChanged && CollectionChanged != null)
			{
				var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, collection.ToList(), before);
				CollectionChanged(this, e);
			}
		}

		private void OnItemsSourceValueChanged(object sender, IEnumerable<DependencyObject> oldValue, IEnumerable<DependencyObject> newValue)
		{
			if (oldValue is INotifyCollectionChanged)
			{
				(oldValue as INotifyCollectionChanged).RemoveCollectionChangedHandler(OnItemsSourceCollectionChanged);
			}

			ClearItemsSource();
			UpdateCollection(newValue);

			if (newValue is INotifyCollectionChanged)
			{
				(newValue as INotifyCollectionChanged).AddCollectionChangedHandler(OnItemsSourceCollectionChanged);
			}
		}

		/// <summary>
		/// ItemSource property changed or it's items changed.
		/// </summary>
		private void OnItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			// Add, Remove and Replace produce per-source events; Reset and Move rebuild from the
			// sender. Replace appends new sources at the end of _stackOrder rather than at the
			// replaced position.
			switch (args.Action)
			{
				case NotifyCollectionChangedAction.Add:
					foreach (var itemsSource in args.NewItems.OfType<DependencyObject>())
					{
						AddItemsSource(itemsSource, true);
					}
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (var itemsSource in args.OldItems.OfType<DependencyObject>())
					{
						RemoveItemsSource(itemsSource, true);
					}
					break;
				case NotifyCollectionChangedAction.Replace:
					{
						foreach (var itemsSource in args.OldItems.OfType<DependencyObject>())
						{
							RemoveItemsSource(itemsSource, true);
						}
						foreach (var itemsSource in args.NewItems.OfType<DependencyObject>())
						{
							AddItemsSource(itemsSource, true);
						}
					}
					break;
				case NotifyCollectionChangedAction.Reset:
				case NotifyCollectionChangedAction.Move:
					ClearItemsSource();
					// If the sender is not an IEnumerable of DependencyObject the cast gives null
					// and the rebuild yields an empty collection.
					UpdateCollection(sender as IEnumerable<DependencyObject>);
					break;
			}
		}

		/// <summary>
		/// A property on a child object changed
		/// </summary>
		private void OnSelectManyPropertyChanged(object sender, IEnumerable<T> oldValue, IEnumerable<T> newValue)
		{
			// Moves the change subscription from the old child to the new one; the source keeps
			// its place in _stackOrder.
			if (oldValue is INotifyCollectionChanged)
			{
				(oldValue as INotifyCollectionChanged).RemoveCollectionChangedHandler(OnSelectManyCollectionChanged);
			}

			// A null replacement is stored as an empty sequence to keep the map free of nulls.
			_collectionMap[sender as DependencyObject] = newValue ?? Enumerable.Empty<T>();

			if (newValue is INotifyCollectionChanged)
			{
				(newValue as INotifyCollectionChanged).AddCollectionChangedHandler(OnSelectManyCollectionChanged);
			}

			if (CollectionChanged != null)
			{
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
		}

		/// <summary>
		/// A child collection changed
		/// </summary>
		private void OnSelectManyCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			// Re-raises a child's change on the flat sequence by adding the item count of the
			// children ahead of it to each index. With children of 2 and 3 items, an item added at
			// index 1 of the second appears at index 3.
			if (CollectionChanged != null)
			{
				NotifyCollectionChangedEventArgs childArgs = null;
				// The sender is the child collection itself, so this lookup matches by collection,
				// not by source object.
				var itemsBefore = ItemsBeforeItemsSource(sender);

				switch (args.Action)
				{
					case NotifyCollectionChangedAction.Add:
						childArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, args.NewItems, itemsBefore + args.NewStartingIndex);
						break;
					case NotifyCollectionChangedAction.Remove:
						childArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, args.OldItems, itemsBefore + args.OldStartingIndex);
						break;
					case NotifyCollectionChangedAction.Reset:
						childArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
						break;
					case NotifyCollectionChangedAction.Replace:
						childArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, args.NewItems, args.OldItems, itemsBefore + args.NewStartingIndex);
						break;
					case NotifyCollectionChangedAction.Move:
						// Both the new and the old index are shifted by the same offset, since a
						// move stays inside one child.
						childArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, args.NewItems, itemsBefore + args.NewStartingIndex, itemsBefore + args.OldStartingIndex);
						break;
				}

				CollectionChanged(this, childArgs);
			}
		}

		/// <summary>
		/// Return the count of items in this collection that occur before the specified collection.
		/// </summary>
		private int ItemsBeforeItemsSource(object itemsSource)
		{
			// Sums Count() of each child until the given child collection is reached by reference;
			// a child not present yields the total of all items. Children that are not collections
			// are enumerated in full to be counted.
			var count = 0;
			foreach (var source in _stackOrder)
			{
				var collection = _collectionMap[source];
				if (collection == itemsSource) break;
				count += collection.Count();
			}
			return count;
		}

		/// <summary>
		/// Return the count of items in this collection that occur before the specified index.
		/// </summary>
		private int ItemsBeforeItemsSource(int index)
		{
			// Sums the item counts of the first index sources; index must not exceed the number of
			// sources, or the list indexer throws.
			var count = 0;
			for (var i = 0; i < index; i++)
			{
				var source = _stackOrder[i];
				var collection = _collectionMap[source];
				count += collection.Count();
			}
			return count;
		}

		/// <summary>
		/// Clear ItemsSource map.
		/// </summary>
		private void ClearItemsSource()
		{
			// Releases every watcher and child subscription and raises no event; callers that need
			// a notification follow with UpdateCollection.
			foreach (var propertyWatcher in _propertyMap.Values)
			{
				propertyWatcher.ValueChanged -= OnSelectManyPropertyChanged;
				propertyWatcher.Dispose();
			}
			foreach (var propertyWatcher in _collectionMap.Values.OfType<INotifyCollectionChanged>())
			{
				propertyWatcher.CollectionChanged -= OnSelectManyCollectionChanged;
			}
			_propertyMap.Clear();
			_collectionMap.Clear();
			_stackOrder.Clear();
		}

		/// <summary>
		/// Detaches from the list currently held by the listener, disposes the listener, then
		/// releases all per-source entries; no event is raised.
		/// </summary>
		public void Dispose()
		{
			if (_propertyListener != null)
			{
				var itemsSource = _propertyListener.Value;
				if (itemsSource is INotifyCollectionChanged)
				{
					(itemsSource as INotifyCollectionChanged).RemoveCollectionChangedHandler(OnItemsSourceCollectionChanged);
				}

				_propertyListener.Dispose();
			}
			ClearItemsSource();
		}

		/// <summary>
		/// Lazily yields each child's items in _stackOrder order; changing sources or a child
		/// during enumeration makes the underlying enumerator throw.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			foreach (var itemsSource in _stackOrder)
			{
				var collection = _collectionMap[itemsSource];
				foreach (var item in collection)
				{
					yield return item;
				}
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
