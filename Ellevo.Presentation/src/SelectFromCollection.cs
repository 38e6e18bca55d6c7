/*
 * Builds an observable, flat sequence with one value of type T per source object. It watches a
 * list of source objects held by a parent and, for each source that passes the source filter,
 * reads one dependency property and exposes that value if it passes the value filter. A listener
 * on the parent replaces the whole list, a handler on the list adds or removes single sources, a
 * watcher per source follows changes to that property, and property changes on the values
 * themselves surface as Reset. Three structures stay in step: _propertyMap and _collectionMap
 * keyed by source, and _stackOrder, which fixes enumeration order and event indices.
 */
using QuadeRex.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Ellevo.Presentation
{
	/// <summary>
	/// T is a reference type so the property value can be read with an as cast, which yields null
	/// when the value is unset or of another type.
	/// </summary>
	public sealed class SelectFromCollection<T> : IDisposable, IEnumerable<T>, INotifyCollectionChanged where T : class
	{
		/// <summary>
		/// Applied to each stored value, both when enumerating and when deciding whether an Add or
		/// Remove is raised; when null, every value passes.
		/// </summary>
		private readonly Func<T, bool> _filter;
		/// <summary>
		/// Applied to source objects; a rejected source gets no watcher and no map entry. Only the
		/// first constructor sets it, so with the second it stays null and every source passes.
		/// </summary>
		private readonly Func<DependencyObject, bool> _itemsSourceFilter;
		private readonly DependencyProperty _collectionProperty;
		/// <summary>
		/// Holds the last value read for each source, which may be null.
		/// </summary>
		private readonly Dictionary<DependencyObject, T> _collectionMap = new Dictionary<DependencyObject, T>();
		private readonly Dictionary<DependencyObject, ActiveProperty<DependencyObject, T>> _propertyMap = new Dictionary<DependencyObject, ActiveProperty<DependencyObject, T>>();
		/// <summary>
		/// Insertion order of accepted sources, used by enumeration and for computing event
		/// indices.
		/// </summary>
		private readonly List<DependencyObject> _stackOrder = new List<DependencyObject>();
		private readonly IPropertyValue<IEnumerable<DependencyObject>> _propertyListener;

		/// <summary>
		/// Occurs when the collection changes.
		/// </summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public SelectFromCollection(DependencyObject parent, DependencyProperty itemsSourceProperty, DependencyProperty collectionProperty, Func<T, bool> filter = null, Func<DependencyObject, bool> itemsSourceFilter = null)
		{
			_itemsSourceFilter = itemsSourceFilter;
			// Watches the parent's source-list property; a new list triggers a full rebuild in
			// OnItemsSourceValueChanged.
			var propertyListener = new ActiveProperty<DependencyObject, IEnumerable<DependencyObject>>(parent, itemsSourceProperty);
			propertyListener.ValueChanged += OnItemsSourceValueChanged;

			_propertyListener = propertyListener;
			_collectionProperty = collectionProperty;

			// initial value
			var itemsSource = propertyListener.Value;
			_filter = filter;
			// CollectionChanged has no subscribers while the constructor runs, so this initial
			// build raises no Reset.
			UpdateCollection(itemsSource);

			// A plain enumerable is read once and is only replaced later through the property
			// listener; an observable list also gets per-item change handling.
			if (itemsSource is INotifyCollectionChanged)
			{
				(itemsSource as INotifyCollectionChanged).AddCollectionChangedHandler(OnItemsSourceCollectionChanged);
			}
		}

		/// <summary>
		/// The source list is read through sourceGetter from a named property of an
		/// INotifyPropertyChanged parent; no source filter is taken here.
		/// </summary>
		public SelectFromCollection( INotifyPropertyChanged parent, string sourcePropertyName, Func<INotifyPropertyChanged, IEnumerable<DependencyObject>> sourceGetter, DependencyProperty collectionProperty, Func<T, bool> filter = null)
		{
			var propertyListener = new NotifyProperty<INotifyPropertyChanged, IEnumerable<DependencyObject>>(parent, sourcePropertyName, sourceGetter);
			propertyListener.ValueChanged += OnItemsSourceValueChanged;

			_propertyListener = propertyListener;
			_collectionProperty = collectionProperty;

			// initial value
			var itemsSource = propertyListener.Value;
			_filter = filter;
			UpdateCollection(itemsSource);

			if (itemsSource is INotifyCollectionChanged)
			{
				(itemsSource as INotifyCollectionChanged).AddCollectionChangedHandler(OnItemsSourceCollectionChanged);
			}
		}

		/// <summary>
		/// Adds every source without events, then raises a single Reset; a null list is treated as
		/// empty. It does not clear existing entries, so callers run ClearItemsSource first.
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
			// RemoveItemsSource applies the same test, so the filter must answer the same way for
			// a given source over time, or the removal finds no key in _propertyMap.
			if(!Filter(itemsSource))
			{
				return;
			}

			var propertyWatcher = new ActiveProperty<DependencyObject, T>(itemsSource, _collectionProperty);
			propertyWatcher.ValueChanged += OnSelectManyPropertyChanged;
			// Dictionary.Add throws if the same source is added twice.
			_propertyMap.Add(itemsSource, propertyWatcher);
			var collection = itemsSource.GetValue(_collectionProperty) as T;
			if (collection is INotifyPropertyChanged)
			{
				(collection as INotifyPropertyChanged).PropertyChanged += OnItemPropertyChanged;
			}

			// Taken before the maps change, so it counts the values already visible and equals the
			// index of the new value at the end; with three sources of which two pass _filter,
			// before is 2.
			var before = this.Count();

			_collectionMap.Add(itemsSource, collection);
			_stackOrder.Add(itemsSource);

			// A value that fails _filter is stored but never enumerated, so no Add is raised for
			// it.
			if (fireCollectionChanged && CollectionChanged != null && Filter(collection))
			{
				var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, collection, before);
				CollectionChanged(this, e);
			}
		}

		/// <summary>
		/// Handles an ItemsSource being removed
		/// </summary>
		private void RemoveItemsSource(DependencyObject itemsSource, bool fireCollectionChanged = true)
		{
			if (!Filter(itemsSource))
			{
				return;
			}

			var propertyWatcher = _propertyMap[itemsSource];
			propertyWatcher.ValueChanged -= OnSelectManyPropertyChanged;
			propertyWatcher.Dispose();

			var collection = _collectionMap[itemsSource];
			if (collection is INotifyPropertyChanged)
			{
				(collection as INotifyPropertyChanged).PropertyChanged -= OnItemPropertyChanged;
			}

			// Computed while the source is still in _stackOrder so its position can be found.
			var before = ItemsBeforeItemsSource(itemsSource);

			_propertyMap.Remove(itemsSource);
			_collectionMap.Remove(itemsSource);
			_stackOrder.Remove(itemsSource);

			if (fireCollectionChanged && CollectionChanged != null && Filter(collection))
			{
				var e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, collection, before);
				CollectionChanged(this, e);
			}
		}

		/// <summary>
		/// Order matters: detach from the old list, drop all per-source entries, rebuild with a
		/// Reset, then attach to the new list.
		/// </summary>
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
			// Add, Remove and Replace give item-level events; Reset and Move rebuild everything
			// from the sender. Replace appends the new sources to the end of _stackOrder instead
			// of at the replaced position.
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
		private void OnSelectManyPropertyChanged(object sender, T oldValue, T newValue)
		{
			// Moves the PropertyChanged subscription from the old value to the new one;
			// _stackOrder is untouched, so the source keeps its position.
			var oldNotify = oldValue as INotifyPropertyChanged;
			if (oldNotify != null)
			{
				oldNotify.PropertyChanged -= OnItemPropertyChanged;
			}

			_collectionMap[sender as DependencyObject] = newValue;

			var newNotify = newValue as INotifyPropertyChanged;
			if (newNotify != null)
			{
				newNotify.PropertyChanged += OnItemPropertyChanged;
			}

			// A Reset is raised whether or not either value passes _filter, so listeners
			// re-enumerate.
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Return the count of items in this collection that occur before the specified collection.
		/// </summary>
		private int ItemsBeforeItemsSource(object itemsSource)
		{
			// Counts values that pass _filter for sources ahead of the given source in
			// _stackOrder; with values passing, failing and passing for A, B and C, the result for
			// C is 1. A source not present yields the count of all passing values.
			var count = 0;
			foreach (var source in _stackOrder)
			{
				var collection = _collectionMap[source];
				if (source == itemsSource) break;
				if (Filter(collection))
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Return the count of items in this collection that occur before the specified index.
		/// </summary>
		private int ItemsBeforeItemsSource(int index)
		{
			var count = 0;
			for (var i = 0; i < index; i++)
			{
				var source = _stackOrder[i];
				count++;
			}
			return count;
		}

		/// <summary>
		/// Fiter a Type and select Collection.
		/// </summary>
		private bool Filter(T item)
		{
			return _filter?.Invoke(item) ?? true;
		}

		/// <summary>
		/// Fiter a Type and select ItemsSource.
		/// </summary>
		private bool Filter(DependencyObject item)
		{
			return _itemsSourceFilter?.Invoke(item) ?? true;
		}

		/// <summary>
		/// Clear ItemsSource map.
		/// </summary>
		private void ClearItemsSource()
		{
			// Releases every watcher and value subscription and raises no event; callers that need
			// a notification follow with UpdateCollection.
			foreach (var propertyWatcher in _propertyMap.Values)
			{
				propertyWatcher.ValueChanged -= OnSelectManyPropertyChanged;
				propertyWatcher.Dispose();
			}
			foreach (var propertyWatcher in _collectionMap.Values.OfType<INotifyPropertyChanged>())
			{
				propertyWatcher.PropertyChanged -= OnItemPropertyChanged;
			}
			_propertyMap.Clear();
			_collectionMap.Clear();
			_stackOrder.Clear();
		}

		/// <summary>
		/// A property on an Item changed.
		/// </summary>
		private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Any property change on any stored value raises Reset, so a value whose filter result
			// changed is shown or hidden on the next enumeration.
			CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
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
		/// Lazy iteration over _stackOrder; changing the sources during enumeration makes the List
		/// enumerator throw InvalidOperationException.
		/// </summary>
		public IEnumerator<T> GetEnumerator()
		{
			foreach (var itemsSource in _stackOrder)
			{
				var collection = _collectionMap[itemsSource];
				if (_filter?.Invoke(collection) ?? true)
				{
					yield return collection;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
