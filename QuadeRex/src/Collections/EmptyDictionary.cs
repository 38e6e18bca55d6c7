using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public static class EmptyDictionary<TKey, TValue>
    {
        public static readonly Dictionary<TKey, TValue> Value = new Dictionary<TKey, TValue>();
    }
}
