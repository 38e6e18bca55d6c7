using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public interface IReadOnlyCollectionEx<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
    }
}
