using System.Collections.Generic;

namespace QuadeRex.Functional
{
    /// <summary>
    /// A set of items that can be searched by words.
    /// </summary>
    public interface IIndexedSet<T> : IEnumerable<T>
    {
        IEnumerable<T> GetItemsForWords(IEnumerable<string> words, int level, bool prefixMatch);
    }
}
