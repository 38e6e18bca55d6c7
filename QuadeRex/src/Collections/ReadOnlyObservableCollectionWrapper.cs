using QuadeRex.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace QuadeRex.Collections
{
    public class ReadOnlyObservableCollectionWrapper<T, Y> : IReadOnlyObservableCollection<T>
        where Y : T
    {
        #region Members

        //backing field
        private ICollection<Y> _collection;

        private PropertyChangedEventHandler _propertyChanged;
        private NotifyCollectionChangedEventHandler _collectionChanged;

        private readonly Func<ICollection<Y>, T, bool> _containsFunc;

        #endregion Members

        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyObservableCollectionWrapper{T, Y}"/> class.
        /// </summary>
        public ReadOnlyObservableCollectionWrapper(Func<ICollection<Y>, T, bool> containsFunc)
        {
            ExceptionHelpers.ThrowIfNull(containsFunc, nameof(containsFunc));

            _containsFunc = containsFunc;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyObservableCollectionWrapper{T, Y}"/> class.
        /// </summary>
        /// <param name="collection">The collection.</param>
        public ReadOnlyObservableCollectionWrapper(ICollection<Y> collection, Func<ICollection<Y>, T, bool> containsFunc)
            : this(containsFunc)
        {
            ExceptionHelpers.ThrowIfNull(collection, nameof(collection));

            Collection = collection;
        }
        #endregion Construction

        #region IReadOnlyObservableCollection Members

        /// <summary>
        /// Gets or sets the collection.
        /// </summary>
        /// <value>The collection.</value>
        public ICollection<Y> Collection
        {
            get { return _collection; }
            set
            {
                if (value != _collection)
                {
                    if (_collection != null)
                    {
                        RemovePropertyChangedEventHandler(_collection as INotifyPropertyChanged);
                        RemoveCollectionChangedEventHandler(_collection as INotifyCollectionChanged);
                    }

                    _collection = value;

                    if (_collectionChanged != null)
                        AddCollectionChangedEventHandler(_collection as INotifyCollectionChanged);

                    if (_propertyChanged != null)
                        AddPropertyChangedEventHandler(_collection as INotifyPropertyChanged);

                    //Trigger
                    OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }

        #endregion IReadOnlyObservableCollection Members

        #region IReadOnlyCollectionEx Members

        /// <summary>
        /// Gets the number of elements in the collection. The returned value can be different than the count of the <see cref="System.Collections.Generic.IEnumerable{T}"/>
        /// result if the collection is changed during an enumeration.
        /// </summary>
        public int Count
        {
            get
            {
                var collection = _collection;

                return (collection == null) ? 0 : collection.Count;
            }
        }

        /// <summary>
        /// Determines whether the collection contains the specified item.
        /// </summary>
        public bool Contains(T item)
        {
            var collection = _collection;
            if (collection == null)
                return false;

            return _containsFunc(collection, item);
        }

        #endregion IReadOnlyCollectionEx Members

        #region IEnumerable Members

        /// <summary>
        /// Returns an <see cref="System.Collections.Generic.IEnumerator{T}"/> that iterates through the collection. <br/>
        /// The enumeration can't be interfered by the collection changes, and it reflects the state of the collection at the moment of the query.
        /// </summary>
        /// <returns>A <see cref="System.Collections.Generic.IEnumerator{T}"/> for the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            var collection = _collection;

            if (collection == null)
                return EmptyEnumerator<T>.Instance;

            return collection.GetEnumerator();
        }

        /// <summary>
        /// Returns an <see cref="System.Collections.Generic.IEnumerator{T}"/> that iterates through the collection. <br/>
        /// The enumeration can't be interfered by the collection changes, and it reflects the state of the collection at the moment of the query.
        /// </summary>
        /// <returns>A <see cref="System.Collections.Generic.IEnumerator{T}"/> for the collection.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            var collection = _collection;
            if (collection != null)
            {
                foreach (var item in collection)
                    yield return item;
            }
            else
                yield break;
        }

        #endregion IEnumerable Members

        #region IObservableCollection

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (_propertyChanged == null)
                    AddPropertyChangedEventHandler(_collection as INotifyPropertyChanged);

                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;

                if (_propertyChanged == null)
                    RemovePropertyChangedEventHandler(_collection as INotifyPropertyChanged);
            }
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                if (_collectionChanged == null)
                    AddCollectionChangedEventHandler(_collection as INotifyCollectionChanged);

                _collectionChanged += value;
            }
            remove
            {
                _collectionChanged -= value;

                if (_collectionChanged == null)
                    RemoveCollectionChangedEventHandler(_collection as INotifyCollectionChanged);
            }
        }

        private void AddCollectionChangedEventHandler(INotifyCollectionChanged collection)
        {
            if (collection != null)
                collection.CollectionChanged += OnRealCollectionChanged;
        }

        private void RemoveCollectionChangedEventHandler(INotifyCollectionChanged collection)
        {
            if (collection != null)
                collection.CollectionChanged -= OnRealCollectionChanged;
        }

        private void AddPropertyChangedEventHandler(INotifyPropertyChanged collection)
        {
            if (collection != null)
                collection.PropertyChanged += OnRealPropertyChanged;
        }

        private void RemovePropertyChangedEventHandler(INotifyPropertyChanged collection)
        {
            if (collection != null)
                collection.PropertyChanged -= OnRealPropertyChanged;
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            _propertyChanged?.Invoke(this, e);
        }

        private void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (ReferenceEquals(sender, _collection))
            {
                if (NotifyPropertyChangedHelpers.MatchesWith(e, "Count", true)
                    || NotifyPropertyChangedHelpers.MatchesWith(e, NotifyPropertyChangedHelpers.ItemIndexerPropertyArgs, true))
                {
                    OnPropertyChanged(e);
                }
            }
            else //keep in sync
                RemovePropertyChangedEventHandler(sender as INotifyPropertyChanged);
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            _collectionChanged?.Invoke(this, e);
        }

        private void OnRealCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ReferenceEquals(sender, _collection))
                OnCollectionChanged(e);
            else //keep in sync
                RemoveCollectionChangedEventHandler(sender as INotifyCollectionChanged);
        }

        #endregion IObservableCollection
    }
}
