using System.Collections.Specialized;
using System.ComponentModel;

namespace QuadeRex.Collections
{
    public interface IReadOnlyObservableCollection<T> : IReadOnlyCollectionEx<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
    }
}
