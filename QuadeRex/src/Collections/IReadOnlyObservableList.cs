using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public interface IReadOnlyObservableList<T> : IReadOnlyObservableCollection<T>, IReadOnlyList<T>
    {
    }
}
