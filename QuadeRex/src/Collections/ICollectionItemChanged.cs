using System.ComponentModel;

namespace QuadeRex.Collections
{
    public delegate void CollectionItemPropertyChanged<T>(object sender, T item, PropertyChangedEventArgs e);

    public interface ICollectionItemChanged<T>
    {
        event CollectionItemPropertyChanged<T> ItemPropertyChanged;
    }
}
