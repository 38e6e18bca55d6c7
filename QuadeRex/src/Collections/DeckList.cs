using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A growable list, the unbounded counterpart of <see cref="CircularList{T}"/>.
    /// </summary>
    public class DeckList<T> : List<T>
    {
    }
}
