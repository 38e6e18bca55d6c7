using System.Collections.ObjectModel;

namespace QuadeRex.Collections
{
    public class ReadOnlyObservableCollectionEx<T> : ReadOnlyObservableCollection<T>, IReadOnlyObservableList<T>, IReadOnlyListEx<T>
    {
        public ReadOnlyObservableCollectionEx(ObservableCollection<T> list)
            : base(list)
        {
        }
    }
}
