/*
 * An ObservableCollection that can hold back its change notifications while a depth counter is
 * above zero, then raise them once the counter returns to zero. OnCollectionChanged and
 * OnPropertyChanged keep the first held event and collapse any later ones into a Reset or a
 * "Count" change. DecSuppressionDepth raises what was kept when the depth reaches zero. Callers
 * open nested sections through SuppressUpdatesSection, whose struct increments the counter on
 * creation and decrements it on Dispose, and Sort uses the same counter directly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using QuadeRex.Diagnostics;
using System.Runtime.CompilerServices;
using System;

namespace QuadeRex.Collections
{
	public class SuppressableObservableCollection<T> : ObservableCollection<T>, IReadOnlyObservableList<T>, IReadOnlyListEx<T>
	{
        public SuppressableObservableCollection()
        { }

        public SuppressableObservableCollection(IEnumerable<T> collection)
            : base(collection)
        { }

        public SuppressableObservableCollection(List<T> list)
            : base(list)
        { }
        
        public int BinarySearch(T item)
        {
            return BinarySearch(item, Comparer<T>.Default);
        }
        
        public int BinarySearch(T item, IComparer<T> comparer)
        {
            // Binary search expects the items to be ordered by the same comparer; a List<T>
            // backing store uses its own search, and any other store falls back to ListExtensions
            // over the whole range.
            return Items is List<T> list
                ? list.BinarySearch(item, comparer)
                : ListExtensions.BinarySearch(Items, 0, Items.Count, item, comparer);
        }

        public void Sort()
        {
            Sort(Comparer<T>.Default);
        }

        public void Sort(IComparer<T> comparer)
        {
            if (Items is List<T> list)
            {
                try
                {
                    // List.Sort raises no events, so the two assignments below set what
                    // DecSuppressionDepth raises on release, replacing anything an outer section
                    // had pending with a Reset and an indexer change.
                    IncSuppressionDepth();
                    list.Sort(comparer);
                    _suppressedCollectionChange = CollectionResetArgs;
                    _suppressedPropertyChange = NotifyPropertyChangedHelpers.ItemIndexerPropertyArgs;
                }
                finally
                {
                    // In finally so the depth drops even if the comparer throws, in which case
                    // only previously pending events are raised.
                    DecSuppressionDepth();
                }
            }
            else
            {
                // Only a List<T> backing store can be sorted in place.
                ExceptionHelpers.ThrowNotImplemented("Sort not yet implemented for non-List<T> internal collection.");
            }
        }

        #region IReadOnlySingleNotifyCollection<T> Members

#pragma warning disable HAA0101 // Defensive copy (or similar) not yet immplemented
        public bool UpdatesSuppressed => _suppressionDepth > 0;
#pragma warning restore HAA0101 // Defensive copy (or similar) not yet immplemented
    
        public void ResetBindings()
        {
            // Raised through the overrides, so inside a section these three collapse to a pending
            // Reset plus Count, and the release still raises Count, then the indexer change, after
            // the Reset.
            OnPropertyChanged(CountPropertyArgs); // System.Windows.Data.BindingExpressionBase sub-classes don't handle the indexer ""
            OnPropertyChanged(NotifyPropertyChangedHelpers.ItemIndexerPropertyArgs);
            OnCollectionChanged(CollectionResetArgs);
        }

        #endregion

        #region Changes Suppression

        /// <summary>
        /// Number of open sections; zero means events pass straight through.
        /// </summary>
        private int _suppressionDepth;
        /// <summary>
        /// Null when no held event is pending.
        /// </summary>
        private PropertyChangedEventArgs _suppressedPropertyChange;
        private NotifyCollectionChangedEventArgs _suppressedCollectionChange;

        /// <summary>
        /// DecSuppressionDepth checks for this exact instance by reference to decide whether to
        /// also raise the indexer change, so the collapsed marker must be this object.
        /// </summary>
        internal static readonly PropertyChangedEventArgs CountPropertyArgs = new PropertyChangedEventArgs("Count");
        internal static readonly NotifyCollectionChangedEventArgs CollectionResetArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_suppressionDepth > 0)
            {
                // One held event is kept as is, but a second one becomes Reset, which stands for
                // any number of changes: an Add then a Remove in one section arrive as a single
                // Reset.
                _suppressedCollectionChange = _suppressedCollectionChange == null
                                                ? e
                                                : CollectionResetArgs;

                return;
            }

            base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_suppressionDepth > 0)
            {
                // A second held property change collapses to Count, which on release also brings
                // an indexer change.
                _suppressedPropertyChange = _suppressedPropertyChange == null
                                                ? e
                                                : CountPropertyArgs;

                return;
            }

            base.OnPropertyChanged(e);
        }
    
        /// <summary>
        /// Returns the value before the increment.
        /// </summary>
        private int IncSuppressionDepth() => _suppressionDepth++;

        private int DecSuppressionDepth()
        {
            _suppressionDepth--;
            // Clamped so an extra Dispose cannot drive the depth negative; in that case nothing is
            // raised.
            if (_suppressionDepth < 0)
                _suppressionDepth = 0;
            else if (_suppressionDepth == 0)
            {
                if (_suppressedCollectionChange is { } collectionChange)
                {
                    // Cleared before raising so a handler that changes the collection again starts
                    // from an empty pending state.
                    _suppressedCollectionChange = null;
                    base.OnCollectionChanged(collectionChange);
                }

                if (_suppressedPropertyChange is { } propertyChange)
                {
                    _suppressedPropertyChange = null;
                    base.OnPropertyChanged(propertyChange);

                    // The Count marker may stand for several collapsed property changes, so the
                    // indexer change is raised with it.
                    if (ReferenceEquals(propertyChange, CountPropertyArgs))
                        base.OnPropertyChanged(NotifyPropertyChangedHelpers.ItemIndexerPropertyArgs);
                }
            }

            return _suppressionDepth;
        }

        /// <summary>
        /// Each returned section must be disposed once, usually by a using block; because it is a
        /// struct, disposing any copy lowers the depth.
        /// </summary>
        public DisposableUpdateSupression SuppressUpdatesSection()
        {
            return new DisposableUpdateSupression(this);
        }

        public struct DisposableUpdateSupression : IDisposable
        {
            private readonly SuppressableObservableCollection<T> _collection;

            public DisposableUpdateSupression(SuppressableObservableCollection<T> parent)
            {
                _collection = parent;
                parent.IncSuppressionDepth();
            }

            public SuppressableObservableCollection<T> SuppressedCollection => _collection;

            /// <summary>
            /// Reads the live counter, so it reflects sections opened elsewhere too.
            /// </summary>
            public int SuppressionDepth => _collection._suppressionDepth;

            public void Dispose()
            {
                SuppressedCollection.DecSuppressionDepth();
            }
        }
        #endregion
    }
}
