using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Observable map of items, keyed by <typeparamref name="K"/>.
    /// </summary>
    public interface LiveMap<K, V> : LiveList<V>, IReadOnlyDictionary<K, V>, IReadOnlyCollectionEx<KeyValuePair<K, V>>
    {
    }
}
