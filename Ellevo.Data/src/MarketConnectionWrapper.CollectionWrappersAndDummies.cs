/*
 * Presents objects from an underlying market connection through wrapper objects. The enumerable
 * wrapper caches one wrapper per real item and, when the source collection changes, rebuilds the
 * cache: it reuses wrappers for items still present and disposes the rest. Sync-status wrappers
 * forward the real object's events with the wrapper as sender. List wrappers either read straight
 * through or lazily wrap each item and drop those wrappers on any change. Live list and map
 * wrappers get a state-push variant when the real object supports it, and a quote chain wrapper
 * hides data while hibernating. Dummy timeline and time-series classes provide fixed, empty
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{

	public partial class MarketConnectionWrapper : MarketConnection
	{
		// Enumerables

		private partial class EnumerableWrapper<T, TWrapper> : IEnumerable<T>
			where T : class
			where TWrapper : IWrapper<T>, T
		{
			/// <summary>
			/// Rebuilds _wrapperCache from a fresh fetch of the real items, keeping the order of
			/// the new sequence. It reuses the cached wrapper of any real item still present,
			/// creates wrappers for new items and disposes wrappers whose item is gone. Example: a
			/// cache wrapping [A,B,C] and a new source [C,D,A] give [wC, new wD, wA], and wB is
			/// disposed.
			/// </summary>
			private void ResetKeepUnchanged()
			{
				IEnumerable<T> newReal = _getterFunc();

				// Materialized once, so the source is enumerated a single time and its length can
				// size the result list.
				var    newRealArray = newReal.ToArray();
				var    wrappers     = new List<TWrapper>(newRealArray.Length);

				// Above 32 cached wrappers, a dictionary lookup replaces the per-item linear scan,
				// which would grow quadratically. This path matches items by T's default equality,
				// while the small path below matches by reference.
				if(_wrapperCache.Count > 32)
				{
					var realToWrapperMap = new Dictionary<T, TWrapper>();

					foreach(var wrapper in _wrapperCache)
					{
						// If two cached wrappers share a real item, the later one wins the map
						// entry.
						realToWrapperMap[wrapper.Real] = wrapper;
					}

					for(int newIndex = 0; newIndex < newRealArray.Length; newIndex++)
					{
						var newItem = newRealArray[newIndex];
						if(realToWrapperMap.TryGetValue(newItem, out TWrapper wr))
						{
							wrappers.Add(wr);
							// Removing the matched entry means a real item that appears twice in
							// the new sequence reuses its wrapper once and gets a fresh wrapper
							// the second time. It also leaves only stale wrappers in the map.
							realToWrapperMap.Remove(newItem);
						}
						else
						{
							wrappers.Add(_wrapperFunc(newItem));
						}
					}

					// Items left in the map no longer exist in the source, so their wrappers are
					// disposed.
					foreach(KeyValuePair<T, TWrapper> left in realToWrapperMap)
					{
						left.Value?.Dispose();
					}
				}
				else
				{
					for(var newIndex = 0; newIndex < newRealArray.Length; newIndex++)
					{
						var newItem = newRealArray[newIndex];
						// Linear search by reference identity. Null slots are skipped because
						// reused slots are cleared just below.
						int oldIndex = _wrapperCache.IndexOf((TWrapper w) => w != null && ReferenceEquals(newItem, w.Real));

						if(oldIndex >= 0)
						{
							wrappers.Add(_wrapperCache[oldIndex]);
							// Clearing the slot marks the wrapper as taken, so it can't be matched
							// again and isn't disposed by SafeDisposeCollection.
							_wrapperCache[oldIndex] = default(TWrapper);
						}
						else
						{
							wrappers.Add(_wrapperFunc(newItem));
						}
					}

					// At this point the old list holds only wrappers whose real item is gone.
					SafeDisposeCollection(_wrapperCache);
				}

				_wrapperCache     = wrappers;
				// Monitors the freshly fetched sequence, or nothing if that sequence doesn't raise
				// change notifications.
				CollectionMonitor = newReal as INotifyCollectionChanged;
			}

			/// <summary>
			/// With keepUnchanged and a non-empty cache, wrappers are reused. Otherwise the cache
			/// is cleared through the WrapperCache property and the source is fetched again only to
			/// be monitored. Either way subscribers get one Reset notification, never individual
			/// add or remove actions.
			/// </summary>
			public void Reset(bool keepUnchanged = true)
			{
				if(keepUnchanged && _wrapperCache.IsNonEmpty())
				{
					ResetKeepUnchanged();
				}
				else
				{
					WrapperCache      = null;
					CollectionMonitor = _getterFunc() as INotifyCollectionChanged;
				}

				_collectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}

			/// <summary>
			/// Every change in the wrapped collection, whatever its action, leads to a full Reset
			/// that keeps unchanged wrappers.
			/// </summary>
			private void OnWrappedCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				Reset();
			}

		#region Enumeration

			/// <summary>
			/// Enumerates the cached wrappers through the WrapperCache property, exposing each one
			/// as T.
			/// </summary>
			public IEnumerator<T> GetEnumerator()
			{
				return new EnumWrapper(WrapperCache.GetEnumerator());
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return WrapperCache.GetEnumerator(); }

			/// <summary>
			/// Forwards every enumerator call to the wrapper-list enumerator, presenting each
			/// wrapper as T.
			/// </summary>
			private sealed class EnumWrapper : IEnumerator<T>
			{
				private readonly IEnumerator<TWrapper> _enumerator;

				public EnumWrapper(IEnumerator<TWrapper> enumerator)
				{
					_enumerator = enumerator;
				}

				public T Current => _enumerator.Current;

				public void Dispose() { _enumerator.Dispose(); }

				object System.Collections.IEnumerator.Current => _enumerator.Current;

				public bool MoveNext() { return _enumerator.MoveNext(); }

				public void Reset() { _enumerator.Reset(); }
			}

		#endregion

			/// <summary>
			/// Detaches this wrapper by dropping subscribers, the source getter, the monitored
			/// collection and the cache. The last two are cleared through their properties.
			/// </summary>
			public void Dispose()
			{
				_collectionChanged = null;
				_getterFunc        = null;
				CollectionMonitor  = null;
				WrapperCache       = null;
			}

			/// <summary>
			/// Disposes every non-null wrapper in the list. It accepts a null list and skips null
			/// slots left by reused wrappers, and it doesn't clear the list.
			/// </summary>
			private static void SafeDisposeCollection(IList<TWrapper> collection)
			{
				if(collection != null)
				{
					int count = collection.Count;

					if(count > 0)
					{
						for(int i = 0; i < count; i++)
						{
							collection[i]?.Dispose();
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds collection-change forwarding to a sync-status wrapper. Handlers are stored on the
		/// wrapper, and the real collection is subscribed to through the callback given to
		/// Wrapper.AddHandler. Forwarded events name the wrapper as sender.
		/// </summary>
		private class CollectionChangedSyncStatusWrapper<T>
			: SyncStatusWrapper<T>, INotifyCollectionChanged
			where T : class, WithSynchronizationStatus, INotifyCollectionChanged
		{
			public CollectionChangedSyncStatusWrapper(T real, bool disconnectOnStable = false)
				: base(real, disconnectOnStable) {}

			public event NotifyCollectionChangedEventHandler CollectionChanged
			{
				add
				{
					// A subscription made after the wrapper has stopped being alive is silently
					// ignored.
					if(IsAlive)
					{
						_collectionChanged = Wrapper.AddHandler(value, _collectionChanged, () => Real.CollectionChanged += OnRealCollectionChanged);
					}
				}

				remove =>
					_collectionChanged = Wrapper.RemoveHandler(value, _collectionChanged, () => Real.CollectionChanged -= OnRealCollectionChanged);
			}

			private event NotifyCollectionChangedEventHandler _collectionChanged;

			/// <summary>
			/// Virtual so derived list wrappers can discard cached item wrappers before subscribers
			/// see the event.
			/// </summary>
			protected virtual void OnRealCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				_collectionChanged?.Invoke(this, e);
			}

			/// <summary>
			/// Always drops the wrapper's own handlers, but unsubscribes from the real collection
			/// only when disposing is true, not during finalization.
			/// </summary>
			protected override void OnDispose(bool disposing)
			{
				_collectionChanged = null;
				if(disposing)
				{
					Real.CollectionChanged -= OnRealCollectionChanged;
				}

				base.OnDispose(disposing);
			}
		}

		/// <summary>
		/// Read-only observable view whose count, membership and enumeration come straight from the
		/// real collection, without wrapping items.
		/// </summary>
		private class ReadOnlyCollectionChangedSyncStatusWrapper<T, TItem> : CollectionChangedSyncStatusWrapper<T>, IReadOnlyObservableCollection<TItem>
			where T : class, WithSynchronizationStatus, IReadOnlyObservableCollection<TItem>
		{
			public ReadOnlyCollectionChangedSyncStatusWrapper(T real) : base(real) { }

			public int Count => Real.Count;

			public bool Contains(TItem item) { return Real.Contains(item); }

			public IEnumerator<TItem> GetEnumerator() { return Real.GetEnumerator(); }

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return Real.GetEnumerator(); }
		}

		/// <summary>
		/// IList view that forwards reads to the real list and throws NotSupportedException on
		/// every mutation, with IsReadOnly reporting true.
		/// </summary>
		private class ListSyncStatusWrapper<T, TItem> : CollectionChangedSyncStatusWrapper<T>, IList<TItem>
			where T : class, WithSynchronizationStatus, IList<TItem>, INotifyCollectionChanged
		{
			public ListSyncStatusWrapper(T real) : base(real) { }

			public int IndexOf(TItem item) { return Real.IndexOf(item); }

			public void Insert(int index, TItem item) { throw new NotSupportedException(); }

			public void RemoveAt(int index) { throw new NotSupportedException(); }

			public TItem this[int index]
			{
				get => Real[index];
				set => throw new NotSupportedException();
			}

			public void Add(TItem item) { throw new NotSupportedException(); }

			public void Clear() { throw new NotSupportedException(); }

			public bool Contains(TItem item) { return IndexOf(item) >= 0; }

			public void CopyTo(TItem[] array, int arrayIndex)
			{
				Real.CopyTo(array, arrayIndex);
			}

			public int  Count      => Real.Count;
			public bool IsReadOnly => true;

			public bool Remove(TItem item) { throw new NotSupportedException(); }

			/// <summary>
			/// Declared new so the typed enumerator comes from the real list.
			/// </summary>
			public new IEnumerator<TItem> GetEnumerator() { return Real.GetEnumerator(); }

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return Real.GetEnumerator(); }
		}

		/// <summary>
		/// IList view that exposes each real item through a wrapper built by the supplied factory.
		/// All wrappers are built together on first access and are disposed on any real property or
		/// collection change. Mutations throw NotSupportedException.
		/// </summary>
		private class ListSyncStatusWrapper<T, TItem, TItemWrapper> : CollectionChangedSyncStatusWrapper<T>, IList<TItem>
			where T : class, WithSynchronizationStatus, IList<TItem>, INotifyCollectionChanged
			where TItemWrapper : class, TItem, IDisposable
		{
			private readonly Func<TItem, TItemWrapper> _wrapper;

			private List<TItemWrapper> _items;

			public ListSyncStatusWrapper(T real, Func<TItem, TItemWrapper> wrapper) : base(real)
			{
				_wrapper = wrapper;
			}

			/// <summary>
			/// Builds the cache by wrapping each real item in order, or returns the cache if it
			/// already exists. Count still reads Real.Count, not this cache.
			/// </summary>
			private List<TItemWrapper> EnsureItems()
			{
				var result = _items;			
				if(result == null)
				{
					_items = result = new List<TItemWrapper>(Real.Count);
					foreach(var item in Real)
					{
						result.Add(_wrapper(item));
					}
				}

				return result;
			}

			/// <summary>
			/// Matching is against the cached wrappers, so the argument must be a TItemWrapper such
			/// as one read from this list. Any other object type makes the cast throw
			/// InvalidCastException.
			/// </summary>
			public int IndexOf(TItem item) { return EnsureItems().IndexOf((TItemWrapper)(object)item); }

			public void Insert(int index, TItem item) { throw new NotSupportedException(); }

			public void RemoveAt(int index) { throw new NotSupportedException(); }

			public TItem this[int index]
			{
				get => EnsureItems()[index];
				set => throw new NotSupportedException();
			}

			public void Add(TItem item) { throw new NotSupportedException(); }

			public void Clear() { throw new NotSupportedException(); }

			public bool Contains(TItem item) { return EnsureItems().Contains((TItemWrapper)(object)item); }

			public void CopyTo(TItem[] array, int arrayIndex)
			{
				if(array == null)
				{
					throw new ArgumentNullException(nameof(array));
				}

				if(arrayIndex < 0)
				{
					throw new ArgumentOutOfRangeException(nameof(arrayIndex));
				}
				
				// Example: with 3 wrapped items and arrayIndex 2, the array needs a length of at
				// least 5.
				if(arrayIndex + EnsureItems().Count > array.Length)
				{
					throw new ArgumentException("The number of elements in the source list is greater than available space from 'arrayIndex' to the end of the destination 'array'.");
				}

				foreach(var item in EnsureItems())
				{
					array[arrayIndex++] = item;
				}
			}

			public int  Count      => Real.Count;
			public bool IsReadOnly => true;

			public bool Remove(TItem item) { throw new NotSupportedException(); }

			/// <summary>
			/// Enumerates the cached wrappers, typed as TItem.
			/// </summary>
			public new IEnumerator<TItem> GetEnumerator() { return EnsureItems().Downcast<TItemWrapper, TItem>(); }

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

			/// <summary>
			/// Drops cached item wrappers before forwarding, so the next access wraps the real
			/// list's current items.
			/// </summary>
			protected override void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				ClearItems();
				base.OnRealPropertyChanged(sender, e);
			}

			protected override void OnRealCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				ClearItems();
				base.OnRealCollectionChanged(sender, e);
			}

			/// <summary>
			/// Disposes each cached wrapper and then nulls the cache so EnsureItems rebuilds it. It
			/// does nothing when no cache exists.
			/// </summary>
			private void ClearItems()
			{
				if(_items != null)
				{
					foreach (var item in _items)
					{
						item.Dispose();
					}

					_items.Clear();
				}

				_items = null;
			}

			/// <summary>
			/// Cached item wrappers are disposed only when disposing is true, not from a finalizer.
			/// </summary>
			protected override void OnDispose(bool disposing)
			{
				if(disposing)
				{
					ClearItems();
				}

				base.OnDispose(disposing);
			}

		}

		/// <summary>
		/// Forwards Result and ErrorCode from the real synchronized result. The base is constructed
		/// with disconnectOnStable set to true.
		/// </summary>
		private class SyncResultWrapper<T> : SyncStatusWrapper<SynchronizedResult<T>>, SynchronizedResult<T>
		{
			public SyncResultWrapper(SynchronizedResult<T> real) : base(real, disconnectOnStable: true) { }

			public T Result => Real.Result;

			public int? ErrorCode => Real.ErrorCode;
		}

		private class LiveListWrapper<T> :
			SyncStatusWrapper<LiveList<T>>, DisposableLiveList<T>
		{
			public LiveListWrapper(LiveList<T> real) : base(real) { }

			public IEnumerable<T> Items => Real.Items;

			/// <summary>
			/// Explicit implementation that makes a live list's synchronized result its Items
			/// sequence.
			/// </summary>
			IEnumerable<T> SynchronizedResult<IEnumerable<T>>.Result => Items;

			public int? ErrorCode => Real.ErrorCode;

			public void Refresh()
			{
				Real.Refresh();
			}
		}

		/// <summary>
		/// Adds state push by calling the real list's TryPushState, passing this wrapper along with
		/// the callback.
		/// </summary>
		private sealed class LiveListWrapperWithStatePush<T> : LiveListWrapper<T>, WithStatePush
		{
			public LiveListWrapperWithStatePush(LiveList<T> real) : base(real) { }

			public StatePushMode PushState(StatePushCallback pushCallback) 
				=> Real.TryPushState(pushCallback, this);
		}

		private class LiveMapWrapper<K, V> : SyncStatusWrapper<LiveMap<K, V>>, DisposableLiveMap<K, V>
		{
			public LiveMapWrapper(LiveMap<K, V> real) : base(real) { }

			public IEnumerable<V> Items => Real.Items;

			public int? ErrorCode => Real.ErrorCode;

			public int Count => Real.Count;

			public IEnumerable<K> Keys => Real.Keys;

			public IEnumerable<V> Values => Real.Values;

			public V this[K key] => Real[key];

			public bool ContainsKey(K key) { return Real.ContainsKey(key); }

			public bool Contains(KeyValuePair<K, V> item) { return Real.Contains(item); }

			public bool TryGetValue(K key, out V value) { return Real.TryGetValue(key, out value); }

			public void Refresh() { Real.Refresh(); }

			public IEnumerator<KeyValuePair<K, V>> GetEnumerator() { return Real.GetEnumerator(); }

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return Real.GetEnumerator(); }
		}

		private sealed class LiveMapWrapperWithStatePush<K, V> : LiveMapWrapper<K, V>, WithStatePush
		{
			public LiveMapWrapperWithStatePush(LiveMap<K, V> real) : base(real) { }

			public StatePushMode PushState(StatePushCallback pushCallback) 
				=> Real.TryPushState(pushCallback, this);
		}

		/// <summary>
		/// Picks the push-capable wrapper only when the real list implements WithStatePush. Callers
		/// can therefore test the wrapper for that interface just as they would the real object.
		/// </summary>
		private static class LiveListWrapper
		{
			public static LiveListWrapper<T> Make<T>(LiveList<T> real)
			{
				return real is WithStatePush ? (LiveListWrapper<T>)new LiveListWrapperWithStatePush<T>(real) : new LiveListWrapper<T>(real);
			}
		}

		/// <summary>
		/// Same selection as for lists, based on whether the real map implements WithStatePush.
		/// </summary>
		private static class LiveMapWrapper
		{
			public static LiveMapWrapper<K, V> Make<K, V>(LiveMap<K, V> real)
			{
				return real is WithStatePush ? (LiveMapWrapper<K, V>)new LiveMapWrapperWithStatePush<K, V>(real) : new LiveMapWrapper<K, V>(real);
			}
		}

		/// <summary>
		/// Forwards indexer reads. OnReady subscribers are stored on the wrapper, the real event is
		/// hooked through the AddHandler callback, and the ready flag is re-raised unchanged.
		/// </summary>
		private class ExchangesIndexerWrapper : Wrapper<ExchangesIndexer>, ExchangesIndexer
		{
			public ExchangesIndexerWrapper(ExchangesIndexer real) : base(real) { }

			public bool       Ready                => Real.Ready;
			public Exchange[] AllExchanges         => Real.AllExchanges;
			public Exchange[] PermissionedExchanges => Real.PermissionedExchanges;

			public event Action<bool> OnReady
			{
				add =>
					_onReady = Wrapper.AddHandler(value, _onReady, () => Real.OnReady += OnRealReady);

				remove =>
					_onReady = Wrapper.RemoveHandler(value, _onReady, () => Real.OnReady -= OnRealReady);
			}

			private event Action<bool> _onReady;

			public IEnumerable<Exchange> GetExchangesForWords(IEnumerable<string> words, bool showUnpermissioned)
			{
				return Real.GetExchangesForWords(words, showUnpermissioned);
			}

			private void OnRealReady(bool param)
			{
				_onReady?.Invoke(param);
			}
		}

		/// <summary>
		/// Same forwarding pattern as the exchanges indexer, applied to data providers.
		/// </summary>
		private class DataProvidersIndexerWrapper : Wrapper<IDataProvidersIndexer>, IDataProvidersIndexer
		{
			public DataProvidersIndexerWrapper(IDataProvidersIndexer real) : base(real) { }

			public bool          Ready                  => Real.Ready;
			public DataProvider[] AllDataProviders         => Real.AllDataProviders;
			public DataProvider[] PermissionedDataProviders => Real.PermissionedDataProviders;

			public event Action<bool> OnReady
			{
				add =>
					_onReady = Wrapper.AddHandler(value, _onReady, () => Real.OnReady += OnRealReady);

				remove =>
					_onReady = Wrapper.RemoveHandler(value, _onReady, () => Real.OnReady -= OnRealReady);
			}

			private event Action<bool> _onReady;

			public IEnumerable<DataProvider> GetDataProvidersForWords(IEnumerable<string> words, bool showUnpermissioned)
			{
				return Real.GetDataProvidersForWords(words, showUnpermissioned);
			}

			private void OnRealReady(bool param)
			{
				_onReady?.Invoke(param);
			}
		}

		/// <summary>
		/// Re-raises Triggered with the wrapper, not the real subscription, as argument, so
		/// handlers receive the object they subscribed on.
		/// </summary>
		private class AlertSubscriptionWrapper : Wrapper<AlertSubscription>, AlertSubscription
		{
			public AlertSubscriptionWrapper(AlertSubscription real) : base(real) { }

			public event Action<AlertSubscription> Triggered
			{
				add =>
					_triggered = Wrapper.AddHandler(value, _triggered, () => Real.Triggered += OnRealTriggered);

				remove =>
					_triggered = Wrapper.RemoveHandler(value, _triggered, () => Real.Triggered -= OnRealTriggered);
			}

			public PriceAlert Alert => Real.Alert;

			private event Action<AlertSubscription> _triggered;

			protected override void OnDispose(bool disposing)
			{
				// Unsubscribes from the real event only while the wrapper still has handlers and
				// only when disposing is true.
				if(disposing && _triggered != null)
				{
					Real.Triggered -= OnRealTriggered;
				}

				_triggered = null;

				base.OnDispose(disposing);
			}

			private void OnRealTriggered(AlertSubscription subscription)
			{
				_triggered?.Invoke(this);
			}
		}

		/// <summary>
		/// Hides quote data while the hibernation level is anything other than None: Get returns
		/// default and real change events are swallowed. Changing the level raises a Reset so
		/// subscribers read values again.
		/// </summary>
		private class QuoteChainWrapper : SyncStatusWrapper<QuoteChain>, QuoteChain, WithHibernationLevel
		{
			private MarketConnectionHibernationLevel _hibernationLevel;

			public QuoteChainWrapper(QuoteChain real, MarketConnectionHibernationLevel hibernationLevel)
				: base(real)
			{
				_hibernationLevel = hibernationLevel;
			}

			public event EventHandler<QuoteChainChangedEventArgs> Changed
			{
				add
				{
					if(IsAlive)
					{
						_changed = Wrapper.AddHandler(value, _changed, () => Real.Changed += OnRealChanged);
					}
				}

				remove =>
					_changed = Wrapper.RemoveHandler(value, _changed, () => Real.Changed -= OnRealChanged);
			}

			public int                         NumberOfMonths  => Real.NumberOfMonths;
			public Field<double?>              DefaultField    => Real.DefaultField;
			public IEnumerable<Field>          AvailableFields => Real.AvailableFields;
			public MarketConnectionHibernationLevel HibernationLevel
			{
				get => _hibernationLevel;
				set
				{
					if(_hibernationLevel == value) return;

					_hibernationLevel = value;
					// Example: when the level moves from None to another level, subscribers get
					// Reset and then read default values. When it moves back to None, the next
					// Reset lets them read real values.
					_changed?.Invoke(this, QuoteChainChangedEventArgs.Reset);
				}
			}

			public string GetContractName(int month) { return Real.GetContractName(month); }

			/// <summary>
			/// Returns default(T), such as null for Field&lt;double?&gt;, for any level other than
			/// None.
			/// </summary>
			public T Get<T>(Field<T> field, int month)
				=> _hibernationLevel != MarketConnectionHibernationLevel.None ? default(T) : Real.Get(field, month);

			private event EventHandler<QuoteChainChangedEventArgs> _changed;

			protected override void OnDispose(bool disposing)
			{
				_changed = null;
				if(disposing)
				{
					Real.Changed -= OnRealChanged;
				}

				base.OnDispose(disposing);
			}

			private void OnRealChanged(object sender, QuoteChainChangedEventArgs args)
			{
				// While hibernating, real changes are dropped rather than queued. Subscribers rely
				// on the Reset raised when the level returns to None.
				if(_hibernationLevel != MarketConnectionHibernationLevel.None) return;

				_changed?.Invoke(this, args);
			}
		}

		/// <summary>
		/// Fixed timeline that never changes. Its events accept and ignore subscribers, its
		/// iterators and enumerators are empty, and equality is by reference.
		/// </summary>
		private sealed class DummyTimeLine : TimeLine
		{
			public DummyTimeLine(DateTime lastTime, Aggregation effectiveAggregation)
			{
				LastTime           = lastTime;
				EffectiveAggregation = effectiveAggregation;
			}
			
			public DateTime LastTime { get; }

			public Aggregation EffectiveAggregation { get; }

			public event Action<TimeLine, DateTime, DateTime> Changed
			{
				add { }
				remove { }
			}

			public event Action<TimeLine> LastTimeChanged
			{
				add { }
				remove { }
			}

			public event Action<TimeLine> EffectiveAggregationChanged
			{
				add { }
				remove { }
			}

			public bool Equals(TimeLine other)
			{
				return ReferenceEquals(this, other);
			}

			public Iterator<DateTime> From(DateTime dt)
			{
				return EmptyIterator<DateTime>.Instance;
			}

			public Iterator<DateTime> GetIterator()
			{
				return EmptyIterator<DateTime>.Instance;
			}

			public IEnumerator<DateTime> GetEnumerator()
			{
				return EmptyEnumerator<DateTime>.Instance;
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return EmptyEnumerator<DateTime>.Instance;
			}
		}

		private sealed partial class DummyTimeSeries : TimeSeries
		{
			/// <summary>
			/// Placeholder series with a fixed status and error message, a dummy timeline at
			/// DateTime.MinValue with the given aggregation, and the given field pairs.
			/// </summary>
			public DummyTimeSeries(SynchronizationStatus status, string errorMessage, Aggregation aggregation, 
				Field defaultField, params (FieldSpec spec, Field field)[] availableFields)
			{
				Status       = status;
				ErrorMessage = errorMessage;

				TimeLine     = new DummyTimeLine(DateTime.MinValue, aggregation);
				DefaultField = defaultField;
				_fields      = availableFields;
			}

			public TimeLine TimeLine { get; }

			public IEnumerable<Field> AvailableFields
			{
				get
				{
					// Yields the field of each pair, in the order passed to the constructor.
					foreach(var @field in _fields)
					{
						yield return @field.Item2;
					}
				}
			}

			/// <summary>
			/// Returns the spec paired with the first field for which field.Equals succeeds. A
			/// field not passed to the constructor throws ArgumentException.
			/// </summary>
			public FieldSpec GetFieldSpec(Field field)
			{
				var result = _fields.FirstOrNull(f => field.Equals(f.Item2));

				if(result == null)
				{
					throw new ArgumentException($"Unsupported field - {field}");
				}

				return result.Value.Item1;
			}

			/// <summary>
			/// The spec and field pairs from the constructor, kept as the array passed in.
			/// </summary>
			private (FieldSpec, Field)[] _fields;
		}
	}

}
