using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A read-only sorted view of a monitored live collection: each input item of the query is shown as an output item,
    /// kept in the order of the comparer; the updates of the monitor are applied to it on the owner's thread.
    /// </summary>
    internal abstract class LiveReadOnlySortedCollection<In, Out> : WithSynchronizationStatus, IReadOnlyObservableCollection<Out>
    {
        private readonly List<In> _inputs = new List<In>();
        private readonly IComparer<Out> _comparer;

        protected LiveReadOnlySortedCollection(SuppressableObservableCollection<Out> list, IComparer<Out> comparer)
        {
            List = list ?? throw new ArgumentNullException(nameof(list));
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
            ((INotifyPropertyChanged)List).PropertyChanged += (sender, e) => PropertyChanged?.Invoke(this, e);
            List.CollectionChanged += (sender, e) => CollectionChanged?.Invoke(this, e);
            Status = SynchronizationStatus.Synchronizing;
        }

        protected SuppressableObservableCollection<Out> List { get; }

        public SynchronizationStatus Status { get; private set; }
        public string ErrorMessage { get; private set; }
        public int Count => List.Count;

        public event PropertyChangedEventHandler PropertyChanged;
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public bool Contains(Out item) => List.Contains(item);
        public IEnumerator<Out> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected abstract Out CreateMatchingItem(In inputItem);
        protected abstract bool TryFindCachedMatchingItem(In inputItem, out Out item);
        protected abstract bool UpdateItem(In inputItem, Out item);

        /// <summary>
        /// Applies an update of the monitored query: all items, or items added, changed or removed at an index of the query.
        /// </summary>
        public void Update(LiveCollectionMonitorUpdate<In> update)
        {
            var items = update.Items ?? Array.Empty<In>();
            using (List.SuppressUpdatesSection())
            {
                switch (update.UpdateType)
                {
                    case LiveCollectionMonitorUpdateType.Reset:
                        _inputs.Clear();
                        _inputs.AddRange(items);
                        Reset(items);
                        break;
                    case LiveCollectionMonitorUpdateType.ItemAdded:
                        _inputs.InsertRange(IsInputIndex(update.Index, 1) ? update.Index : _inputs.Count, items);
                        Insert(items, update.Index);
                        break;
                    case LiveCollectionMonitorUpdateType.ItemChanged:
                        for (int i = 0; i < items.Length && IsInputIndex(update.Index + i, 0); i++)
                            _inputs[update.Index + i] = items[i];
                        Update(items, update.Index);
                        break;
                    case LiveCollectionMonitorUpdateType.ItemRemoved:
                        if (items.Length == 0 && IsInputIndex(update.Index, 0))
                            items = new[] { _inputs[update.Index] };
                        if (IsInputIndex(update.Index, 0))
                            _inputs.RemoveAt(update.Index);
                        else
                            foreach (var item in items)
                                _inputs.Remove(item);
                        Remove(items, update.Index);
                        break;
                }
            }

            if (Status != update.Status || ErrorMessage != update.ErrorMessage)
            {
                Status = update.Status;
                ErrorMessage = update.ErrorMessage;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
            }
        }

        private bool IsInputIndex(int index, int past) => index >= 0 && index < _inputs.Count + past;

        protected virtual void Reset(In[] inputItems)
        {
            List.Clear();
            InsertSorted(inputItems);
        }

        protected virtual void Insert(In[] inputItems, int inputIndex)
        {
            InsertSorted(inputItems);
        }

        private void InsertSorted(In[] inputItems)
        {
            foreach (var inputItem in inputItems)
            {
                if (TryFindCachedMatchingItem(inputItem, out var item))
                    UpdateItem(inputItem, item);
                else
                    item = CreateMatchingItem(inputItem);

                var index = List.BinarySearch(item, _comparer);
                List.Insert(index < 0 ? ~index : index + 1, item);
            }
        }

        protected virtual void Update(In[] inputItems, int inputIndex)
        {
            foreach (var inputItem in inputItems)
            {
                if (!TryFindCachedMatchingItem(inputItem, out var item) || !List.Contains(item))
                {
                    Reset(_inputs.ToArray());
                    return;
                }

                UpdateItem(inputItem, item);
            }
        }

        protected virtual void Remove(In[] inputItems, int inputIndex)
        {
            foreach (var inputItem in inputItems)
            {
                if (!TryFindCachedMatchingItem(inputItem, out var item) || !List.Remove(item))
                {
                    Reset(_inputs.ToArray());
                    return;
                }
            }
        }
    }
}
