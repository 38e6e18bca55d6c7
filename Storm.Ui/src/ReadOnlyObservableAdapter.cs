using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using QuadeRex.Collections;

namespace Storm.Ui
{
    /// <summary>
    /// A read-only view of a list that can be swapped for another: a view bound to it sees the list's changes, and a
    /// reset when the list is swapped. With no list it is empty.
    /// </summary>
    public sealed class ReadOnlyObservableAdapter<T> : IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private static readonly NotifyCollectionChangedEventArgs __resetArgs = new(NotifyCollectionChangedAction.Reset);
        private IReadOnlyList<T> _collection;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public IReadOnlyList<T> Collection
        {
            get => _collection;
            set
            {
                if (ReferenceEquals(_collection, value))
                    return;
                if (_collection is INotifyCollectionChanged oldNotifier)
                    oldNotifier.CollectionChanged -= OnCollectionChanged;
                _collection = value;
                if (_collection is INotifyCollectionChanged newNotifier)
                    newNotifier.CollectionChanged += OnCollectionChanged;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Collection)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
                CollectionChanged?.Invoke(this, __resetArgs);
            }
        }

        public int Count => _collection?.Count ?? 0;

        public T this[int index] => (_collection ?? EmptyArray<T>.Instance)[index];

        public IEnumerator<T> GetEnumerator() => (_collection ?? EmptyArray<T>.Instance).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            CollectionChanged?.Invoke(this, e);
        }
    }
}
