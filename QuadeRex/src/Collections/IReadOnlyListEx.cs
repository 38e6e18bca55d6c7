using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public interface IReadOnlyListEx<T> : IReadOnlyList<T>, IReadOnlyCollectionEx<T>
    {
        int IndexOf(T item);
    }
}
