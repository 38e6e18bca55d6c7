/*
 * Wraps an IPC client live query result so callers can use it through
 * ILiveCollectionQueryResult<R>. The wrapper holds one inner result, set in the constructor, and
 * most members pass straight through to it, often by casting it to IList, ICollection or
 * IBindingList. Each event is subscribed on the inner result only while the wrapper has its own
 * handlers, and is re-raised with the wrapper as sender. Both indexer setters throw and both
 * IsReadOnly flags report true, while Add, Insert, Remove and Clear still go through to the inner
 * result. Dispose disposes the inner result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text;
using Ellevo.Connectivity.IpcClient;

namespace Storm.LiveCollectionQueryCaching
{
    /// <summary>
    /// Subclasses supply the inner result through the protected constructor; T and K are passed on
    /// unchanged to the wrapped type, and only R appears in the wrapper's own item members.
    /// </summary>
    public abstract class LiveCollectionQueryResultWrapper<T, K, R> : IDisposable, ILiveCollectionQueryResult<R>
    {
        #region Events

        /// <summary>
        /// Holds the wrapper's own subscribers; a null value means the wrapper is not currently
        /// hooked to the inner CollectionChanged event.
        /// </summary>
        private NotifyCollectionChangedEventHandler _collectionChanged;
        public virtual event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                // The null check before combining hooks the inner event only when the first
                // handler arrives, so later handlers do not add duplicate forwarding.
                if (_collectionChanged == null)
                {
                    Original.CollectionChanged += OnOriginalCollectionChanged;
                }
                _collectionChanged += value;
            }
            remove
            {
                // The handler is removed before the null test so that taking away the last
                // subscriber also unhooks from the inner result and stops forwarding.
                _collectionChanged -= value;
                if (_collectionChanged == null)
                {
                    Original.CollectionChanged -= OnOriginalCollectionChanged;
                }
            }
        }
        /// <summary>
        /// Passes this rather than sender, so listeners see the wrapper as the source, never the
        /// inner result.
        /// </summary>
        private void OnOriginalCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _collectionChanged?.Invoke(this, e);
        }
        #endregion

        /// <summary>
        /// Read by nearly every member, including the events and Dispose; the constructor does not
        /// check for null, so a null value throws on first use.
        /// </summary>
        protected Ellevo.Connectivity.IpcClient.LiveCollectionQueryResult<T, K, R> Original { get; }

        #region Constructors

        protected LiveCollectionQueryResultWrapper(Ellevo.Connectivity.IpcClient.LiveCollectionQueryResult<T, K, R> original)
        {
            Original = original;
        }

        #endregion

        #region Implementation of IEnumerable
        /// <summary>
        /// Enumeration comes straight from the inner result, so it reflects the inner result's
        /// contents at the time of iteration.
        /// </summary>
        public virtual IEnumerator<R> GetEnumerator()
        {
            return Original.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return Original.GetEnumerator();
        }
        #endregion

        #region Implementation of ICollection
        public virtual void Add(R item)
        {
            Original.Add(item);
        }
        /// <summary>
        /// The non-generic Add returns whatever index the inner IList view reports for the added
        /// value.
        /// </summary>
        public virtual int Add(object value)
        {
            return ((IList)Original).Add(value);
        }
        public virtual bool Contains(object value)
        {
            return ((IList)Original).Contains(value);
        }
        void IList.Clear()
        {
            ((IList)Original).Clear();
        }
        public virtual int IndexOf(object value)
        {
            return ((IList)Original).IndexOf(value);
        }
        public virtual void Insert(int index, object value)
        {
            ((IList)Original).Insert(index, value);
        }
        public virtual void Remove(object value)
        {
            ((IList)Original).Remove(value);
        }
        void IList.RemoveAt(int index)
        {
            ((IList)Original).RemoveAt(index);
        }
        /// <summary>
        /// The getter boxes the inner item as object; the setter throws NotSupportedException
        /// without consulting the inner result.
        /// </summary>
        object IList.this[int index]
        {
            get
            {
                return Original[index];
            }
            set
            {
                throw new NotSupportedException("This collection is read-only.");
            }
        }
        /// <summary>
        /// This explicit Count, the ones for ICollection and ICollection&lt;R&gt;, and the public
        /// Count all read the same inner Count.
        /// </summary>
        int IIndexedQuery<R>.Count => Original.Count;
        /// <summary>
        /// Fixed at true whatever the inner result reports, matching the throwing indexer setters.
        /// </summary>
        bool IList.IsReadOnly => true;

        public virtual bool IsFixedSize
        {
            get
            {
                return Original.IsFixedSize;
            }
        }
        void ICollection<R>.Clear()
        {
            Original.Clear();
        }
        public virtual bool Contains(R item)
        {
            return Original.Contains(item);
        }
        public virtual void CopyTo(R[] array, int arrayIndex)
        {
            Original.CopyTo(array, arrayIndex);
        }
        public virtual bool Remove(R item)
        {
            return Original.Remove(item);
        }
        public virtual void CopyTo(Array array, int index)
        {
            ((ICollection)Original).CopyTo(array, index);
        }
        /// <summary>
        /// Typed access for IIndexedQuery&lt;R&gt;, returning the same item as the public indexer.
        /// </summary>
        R IIndexedQuery<R>.this[int index] => Original[index];
        int ICollection.Count => Original.Count;

        public virtual object SyncRoot
        {
            get
            {
                return Original.SyncRoot;
            }
        }

        public virtual bool IsSynchronized
        {
            get
            {
                return Original.IsSynchronized;
            }
        }
        int ICollection<R>.Count => Original.Count;
        bool ICollection<R>.IsReadOnly => true;
        #endregion

        #region Implementation of IList
        public virtual int IndexOf(R item)
        {
            return Original.IndexOf(item);
        }
        public virtual void Insert(int index, R item)
        {
            Original.Insert(index, item);
        }

        void IList<R>.RemoveAt(int index)
        {
            ((IList<R>)Original).RemoveAt(index);
        }
        R IList<R>.this[int index]
        {
            get
            {
                return Original[index];
            }
            set
            {
                throw new NotSupportedException("This collection is read-only.");
            }
        }
        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// The disposing flag is not consulted, so the inner result is disposed on every call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Original.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared here, so suppression matters only for a subclass that adds
            // one.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Implementation of IBindingList
        /// <summary>
        /// The IBindingList operations cast the inner result to IBindingList and return its results
        /// unchanged.
        /// </summary>
        public virtual object AddNew()
        {
            return ((IBindingList)Original).AddNew();
        }
        public virtual void AddIndex(PropertyDescriptor property)
        {
            ((IBindingList)Original).AddIndex(property);
        }
        public virtual void ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            ((IBindingList)Original).ApplySort(property, direction);
        }
        public virtual int Find(PropertyDescriptor property, object key)
        {
            return ((IBindingList)Original).Find(property, key);
        }
        public virtual void RemoveIndex(PropertyDescriptor property)
        {
            ((IBindingList)Original).RemoveIndex(property);
        }
        public virtual void RemoveSort()
        {
            ((IBindingList)Original).RemoveSort();
        }
        /// <summary>
        /// The capability and sort-state properties are read from the inner result on each access,
        /// so they change when it changes.
        /// </summary>
        public virtual bool AllowNew
        {
            get
            {
                return Original.AllowNew;
            }
        }

        public virtual bool AllowEdit
        {
            get
            {
                return Original.AllowEdit;
            }
        }
        public virtual bool AllowRemove
        {
            get
            {
                return Original.AllowRemove;
            }
        }
        public virtual bool SupportsChangeNotification
        {
            get
            {
                return Original.SupportsChangeNotification;
            }
        }

        public virtual bool SupportsSearching
        {
            get
            {
                return Original.SupportsSearching;
            }
        }

        public virtual bool SupportsSorting
        {
            get
            {
                return Original.SupportsSorting;
            }
        }

        public virtual bool IsSorted
        {
            get
            {
                return Original.IsSorted;
            }
        }

        public virtual PropertyDescriptor SortProperty
        {
            get
            {
                return Original.SortProperty;
            }
        }

        public virtual ListSortDirection SortDirection
        {
            get
            {
                return Original.SortDirection;
            }
        }

        /// <summary>
        /// Holds the wrapper's ListChanged subscribers, with the same lazy hook-up to the inner
        /// event as CollectionChanged.
        /// </summary>
        private ListChangedEventHandler listChanged;
        public virtual event ListChangedEventHandler ListChanged
        {
            add
            {
                if (listChanged == null)
                {
                    Original.ListChanged += OnOriginalListChanged;
                }
                listChanged += value;
                // Late subscribers get a catch-up event: if the download has already finished, for
                // example a grid binding after the results arrived, the new handler alone receives
                // one Reset with both indexes -1 and so reloads everything.
                if (Original.DownloadStatus == DownloadStatus.Complete && value != null)
                {
                    // Only the new handler is invoked here; handlers that were already attached do
                    // not receive this Reset a second time.
                    value(this, new ListChangedEventArgs(ListChangedType.Reset, -1, -1));
                }
            }
            remove
            {
                listChanged -= value;
                if (listChanged == null)
                {
                    Original.ListChanged -= OnOriginalListChanged;
                }
            }
        }
        /// <summary>
        /// Forwards inner list changes to all current subscribers with the wrapper as sender.
        /// </summary>
        private void OnOriginalListChanged(object sender, ListChangedEventArgs e)
        {
            listChanged?.Invoke(this, e);
        }
        #endregion

        #region Implementation of INotifyPropertyChanged
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Same lazy pattern: the inner PropertyChanged is hooked on the first handler and unhooked
        /// after the last is removed.
        /// </summary>
        public virtual event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                if (_propertyChanged == null)
                {
                    Original.PropertyChanged += OnOriginalPropertyChanged;
                }
                _propertyChanged += value;
            }
            remove
            {
                _propertyChanged -= value;
                if (_propertyChanged == null)
                {
                    Original.PropertyChanged -= OnOriginalPropertyChanged;
                }
            }
        }
        #endregion

        #region Implementation of INotifyServerDisconnected
        private ServerDisconnectedEventHandler _serverDisconnected;
        /// <summary>
        /// ServerDisconnected follows the same hook and unhook rule; its handler type takes only a
        /// sender, with no event arguments.
        /// </summary>
        public virtual event ServerDisconnectedEventHandler ServerDisconnected
        {
            add
            {
                if (_serverDisconnected == null)
                {
                    Original.ServerDisconnected += OnOriginalServerDisconnected;
                }
                _serverDisconnected += value;
            }
            remove
            {
                _serverDisconnected -= value;
                if (_serverDisconnected == null)
                {
                    Original.ServerDisconnected -= OnOriginalServerDisconnected;
                }
            }
        }

        private void OnOriginalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
             _propertyChanged?.Invoke(this, e);
        }

        private void OnOriginalServerDisconnected(object sender)
        {
             // Re-raises with the wrapper as the only argument, matching the single-sender
             // delegate.
             _serverDisconnected?.Invoke(this);
        }

        #endregion

        #region Implementation of IDownloadStatus
        /// <summary>
        /// Download status and error description are read live from the inner result and are not
        /// cached.
        /// </summary>
        public virtual DownloadStatus DownloadStatus => Original.DownloadStatus;

        public virtual ErrorMessage ErrorDescription => Original.ErrorDescription;
        #endregion

        /// <summary>
        /// The public Count and indexer give typed access without casting to an interface, and they
        /// read the same inner values as the explicit members.
        /// </summary>
        public int Count => Original.Count;

        public R this[int index] => Original[index];

        public override string ToString()
        {
            // Produces the type label, a colon and space, then the inner result's text, for
            // example "LiveCollectionQueryResultWrapper: " followed by whatever ToString on the
            // inner result returns.
            return new StringBuilder("LiveCollectionQueryResultWrapper")
                .Append(": ")
                .Append(Original)
                .ToString();
        }
    }
}
