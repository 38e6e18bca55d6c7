using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.DataSource;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A live collection query made once the symbol's field set is resolved (the live counterpart of
    /// <see cref="AsyncQueryResultWithFieldSetResolution{T}"/>): empty until then, and read-only.
    /// </summary>
    public sealed class LiveCollectionQueryResultWithFieldSetResolution<T> : ILiveCollectionQueryResult<T>
    {
        private readonly FieldSet _fieldSet;
        private readonly Func<FieldSet, (ILiveCollectionQueryResult<T> query, ReadOnlyArray<CustomField> queryFields)> _queryMaker;

        private ILiveCollectionQueryResult<T>? _queryResult;

        public LiveCollectionQueryResultWithFieldSetResolution(
            MarketConnection connection,
            string symbol,
            Func<FieldSet, (ILiveCollectionQueryResult<T> query, ReadOnlyArray<CustomField> queryFields)> queryMaker)
        {
            _queryMaker = queryMaker ?? throw new ArgumentNullException(nameof(queryMaker));
            QueryFields = EmptyReadOnlyArray<CustomField>.Instance;

            _fieldSet = FieldSetResolver.InitiateResolve(connection, symbol);
            _fieldSet.OnResolved(() =>
            {
                if (_fieldSet.Status == SynchronizationStatus.InSync && _disposeState == 0)
                {
                    CreateQueryResult(_fieldSet);
                    ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
                }
                PropertyChanged?.RaiseAllPropertiesChanged(this);
            });
        }

        public FieldSet FieldSet => _fieldSet;

        public ReadOnlyArray<CustomField> QueryFields { get; private set; }

        public DownloadStatus DownloadStatus => _fieldSet.Status switch
        {
            SynchronizationStatus.InSync => _queryResult?.DownloadStatus ?? DownloadStatus.Done,
            SynchronizationStatus.InvalidRequest => DownloadStatus.Done,
            _ => DownloadStatus.Interrupt,
        };

        public ErrorMessage? ErrorDescription
        {
            get
            {
                if (_fieldSet.Status == SynchronizationStatus.InSync)
                    return _queryResult is not null ? _queryResult.ErrorDescription : new InternalErrorMessage("Query not generated.");
                if (_fieldSet.ErrorMessage != null)
                    return new QueryErrorMessage(_fieldSet.ErrorMessage);
                return null;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        public event ListChangedEventHandler? ListChanged;

        public event ServerDisconnectedEventHandler? ServerDisconnected;

        public int Count => _queryResult?.Count ?? 0;

        public T this[int index] => _queryResult != null ? _queryResult[index] : throw new ArgumentOutOfRangeException(nameof(index));

        T IList<T>.this[int index]
        {
            get => this[index];
            set => throw new NotSupportedException();
        }

        object? IList.this[int index]
        {
            get => this[index];
            set => throw new NotSupportedException();
        }

        public IEnumerator<T> GetEnumerator() => _queryResult?.GetEnumerator() ?? EmptyEnumerator<T>.Instance;

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Contains(T item) => _queryResult?.Contains(item) ?? false;

        public int IndexOf(T item) => _queryResult?.IndexOf(item) ?? -1;

        public void CopyTo(T[] array, int arrayIndex) => _queryResult?.CopyTo(array, arrayIndex);

        bool IList.Contains(object? value) => value is T item && Contains(item);

        int IList.IndexOf(object? value) => value is T item ? IndexOf(item) : -1;

        void ICollection.CopyTo(Array array, int index) => ((ICollection?)_queryResult)?.CopyTo(array, index);

        bool ICollection<T>.IsReadOnly => true;

        bool IList.IsReadOnly => true;

        bool IList.IsFixedSize => true;

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => this;

        bool IBindingList.AllowNew => false;

        bool IBindingList.AllowEdit => false;

        bool IBindingList.AllowRemove => false;

        bool IBindingList.SupportsChangeNotification => true;

        bool IBindingList.SupportsSearching => false;

        bool IBindingList.SupportsSorting => false;

        bool IBindingList.IsSorted => false;

        PropertyDescriptor? IBindingList.SortProperty => null;

        ListSortDirection IBindingList.SortDirection => ListSortDirection.Ascending;

        void ICollection<T>.Add(T item) => throw new NotSupportedException();

        void ICollection<T>.Clear() => throw new NotSupportedException();

        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();

        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();

        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();

        int IList.Add(object? value) => throw new NotSupportedException();

        void IList.Clear() => throw new NotSupportedException();

        void IList.Insert(int index, object? value) => throw new NotSupportedException();

        void IList.Remove(object? value) => throw new NotSupportedException();

        void IList.RemoveAt(int index) => throw new NotSupportedException();

        object IBindingList.AddNew() => throw new NotSupportedException();

        void IBindingList.AddIndex(PropertyDescriptor property) => throw new NotSupportedException();

        void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction) => throw new NotSupportedException();

        int IBindingList.Find(PropertyDescriptor property, object key) => throw new NotSupportedException();

        void IBindingList.RemoveIndex(PropertyDescriptor property) => throw new NotSupportedException();

        void IBindingList.RemoveSort() => throw new NotSupportedException();

        private int _disposeState;

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                _fieldSet.Dispose();
                if (_queryResult is not null)
                {
                    _queryResult.PropertyChanged -= OnQueryPropertyChanged;
                    _queryResult.CollectionChanged -= OnQueryCollectionChanged;
                    _queryResult.ListChanged -= OnQueryListChanged;
                    _queryResult.ServerDisconnected -= OnQueryServerDisconnected;
                    _queryResult.Dispose();
                    _queryResult = null;
                }
            }
        }

        private void CreateQueryResult(FieldSet fieldSet)
        {
            var (query, queryFields) = _queryMaker(fieldSet);
            QueryFields = queryFields;
            _queryResult = query;
            if (_queryResult is not null)
            {
                _queryResult.PropertyChanged += OnQueryPropertyChanged;
                _queryResult.CollectionChanged += OnQueryCollectionChanged;
                _queryResult.ListChanged += OnQueryListChanged;
                _queryResult.ServerDisconnected += OnQueryServerDisconnected;
            }
        }

        private void OnQueryPropertyChanged(object? sender, PropertyChangedEventArgs e) => PropertyChanged?.Invoke(this, e);

        private void OnQueryCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => CollectionChanged?.Invoke(this, e);

        private void OnQueryListChanged(object? sender, ListChangedEventArgs e) => ListChanged?.Invoke(this, e);

        private void OnQueryServerDisconnected(object sender) => ServerDisconnected?.Invoke(this);
    }
}
