using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public static class KeyValuePairHelper
    {
        public static KeyValuePair<TKey, TValue> From<TKey, TValue>(TKey key, TValue value) => new KeyValuePair<TKey, TValue>(key, value);
    }
}
