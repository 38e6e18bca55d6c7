using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Extension methods for LiveList.
    /// </summary>
    public static class LiveListUtilities
    {
        #region EmptyLiveList

        /// <summary>
        /// Base class to use for empty results. A singleton can be accessed through the Value property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public class EmptyLiveList<T> : LiveList<T>
        {
            /// <summary>
            /// Singleton for empty live list.
            /// </summary>
            public static LiveList<T> Value { get; } = new EmptyLiveList<T>();

            /// <summary>
            /// Always empty.
            /// </summary>
            public IEnumerable<T> Items => QuadeRex.Collections.EmptyEnumerable<T>.Instance;

            string WithSynchronizationStatus.ErrorMessage => null;

            int? WithErrorCode.ErrorCode => null;

            SynchronizationStatus WithSynchronizationStatus.Status => SynchronizationStatus.Stable;

            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                add
                {
                }
                remove
                {
                }
            }

            /// <summary>
            /// No-op.
            /// </summary>
            public void Refresh()
            {
            }
        }
        #endregion

        #region EmptyLiveMap

        /// <summary>
        /// Immutable empty live map. A singleton can be accessed through the Value property.
        /// </summary>
        /// <typeparam name="K"></typeparam>
        /// <typeparam name="V"></typeparam>
        public sealed class EmptyLiveMap<K, V> : EmptyLiveList<V>, LiveMap<K, V>
        {
            /// <summary>
            /// Singleton for empty live map.
            /// </summary>
            public new static LiveMap<K, V> Value { get; } = new EmptyLiveMap<K, V>();

            /// <summary>
            /// Always 0.
            /// </summary>
            public new int Count => 0;

            /// <summary>
            /// Always throws KeyNotFoundException.
            /// </summary>
            /// <param name="key"></param>
            /// <returns></returns>
            /// <exception cref="KeyNotFoundException"></exception>
            public new V this[K key] => throw new KeyNotFoundException();

            /// <summary>
            /// Always false.
            /// </summary>
            /// <param name="a"></param>
            /// <returns></returns>
            public new bool ContainsKey(K a) => false;

            /// <summary>
            /// Always false.
            /// </summary>
            /// <param name="a"></param>
            /// <returns></returns>
            public new bool Contains(in KeyValuePair<K, V> a) => false;

            bool IReadOnlyCollectionEx<KeyValuePair<K, V>>.Contains(KeyValuePair<K, V> a) => false;

            /// <summary>
            /// Always sets default(V) as value and returns false as result.
            /// </summary>
            /// <param name="a"></param>
            /// <param name="value"></param>
            /// <returns></returns>
            public new bool TryGetValue(K a, out V value)
            {
                value = default;
                return false;
            }

            /// <summary>
            /// Always returns EmptyEnumerator<KeyValuePair<K, V>>.Instance.
            /// </summary>
            /// <returns></returns>
            public new IEnumerator<KeyValuePair<K, V>> GetEnumerator() => EmptyEnumerator<KeyValuePair<K, V>>.Instance;
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => EmptyEnumerator<KeyValuePair<K, V>>.Instance;
            IEnumerable<K> IReadOnlyDictionary<K, V>.Keys => Keys;
            IEnumerable<V> IReadOnlyDictionary<K, V>.Values => Values;
            int IReadOnlyCollection<KeyValuePair<K, V>>.Count => Count;

            /// <summary>
            /// Always returns EmptyEnumerable<K>.Instance.
            /// </summary>
            public new IEnumerable<K> Keys => EmptyEnumerable<K>.Instance;

            /// <summary>
            /// Always returns EmptyEnumerable<V>.Instance.
            /// </summary>
            public new IEnumerable<V> Values => EmptyEnumerable<V>.Instance;
        }
        #endregion
    }
}
