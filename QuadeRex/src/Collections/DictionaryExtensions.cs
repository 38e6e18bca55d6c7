using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Collections
{
    /// <summary>
    /// Operations on <see cref="IDictionary{TKey, TValue}"/> and <see cref="IDictionary"/>.
    /// </summary>
    public static class DictionaryExtensions
    {

        #region content inspection

        /// <summary>
        /// Tests if both arguments are either <c>null</c> or their key-value contents are equal regardless of their order.
        /// Equivalent to an O(n) operation.
        /// </summary>
        /// <typeparam name="TKey">The type of the keys in the dictionaries.</typeparam>
        /// <typeparam name="TValue">The type of the values in the dictionaries.</typeparam>
        /// <param name="first">A dictionary to check for equality.</param>
        /// <param name="second">Another dictionary to check for equality.</param>
        /// <returns><c>true</c> if both dictionaries are the same instance or every key of <paramref name="first"/> is present in <paramref name="second"/> with an equal value. <c>false</c> if one of the dictionaries is <c>null</c> and other is not, if dictionary <see cref="ICollection{T}.Count"/>s are not the same, or their contents differ regardless of the element order.</returns>
        /// <remarks>See <see cref="Enumerable.SequenceEqual{TSource}(IEnumerable{TSource}, IEnumerable{TSource})"/> for an element order-sensitive implementation.</remarks>
        public static bool DictionaryEquals<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            if (first == second)
            {
                return true;
            }
            if ((first == null) || (second == null))
            {
                return false;
            }
            if (first.Count != second.Count)
            {
                return false;
            }
            var valueComparer = EqualityComparer<TValue>.Default;

            foreach (var kvp in first)
            {
                if (!second.TryGetValue(kvp.Key, out TValue secondValue) || !valueComparer.Equals(kvp.Value, secondValue))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion // content inspection

        #region safe locators

        /// <summary>
        /// Tests if specified <see cref="IDictionary{TKey, TValue}"/> contains the specified <typeparamref name="TKey"/> and that key's value is <c>null</c>.
        /// </summary>
        /// <typeparam name="TKey">Type of dictionary key.</typeparam>
        /// <typeparam name="TValue">Type of dictionary value.</typeparam>
        /// <param name="dictionary">Dictionary to test.</param>
        /// <param name="key">Key to test,.</param>
        /// <returns><c>true</c> if <paramref name="key"/>'s value is <c>null</c>, <c>false</c> otherwise.</returns>
        public static bool ContainsNullValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary == null)
            {
                return false;
            }
            return (dictionary.TryGetValue(key, out TValue value) && value == null);
        }

        /// <summary>
        /// Tests if specified <see cref="IDictionary{TKey, TValue}"/> contains the specified <typeparamref name="TKey"/> and that key's value is not <c>null</c>.
        /// </summary>
        /// <typeparam name="TKey">Type of dictionary key.</typeparam>
        /// <typeparam name="TValue">Type of dictionary value.</typeparam>
        /// <param name="dictionary">Dictionary to test.</param>
        /// <param name="key">Key to test,.</param>
        /// <returns><c>true</c> if <paramref name="key"/>'s value is not <c>null</c>, <c>false</c> otherwise.</returns>
        public static bool ContainsNonNullValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            if (dictionary == null)
            {
                return false;
            }
            return (dictionary.TryGetValue(key, out TValue value) && value != null);
        }

        #endregion // safe locators

        #region modification

            /// <summary>
            /// Attempts to remove and return the value that has the specified key from the <see cref="IDictionary{TKey, TValue}"/>.
            /// </summary>
            /// <typeparam name="TKey">Key type.</typeparam>
            /// <typeparam name="TValue">Value type.</typeparam>
            /// <param name="dictionary">Dictionary to remove the value from.</param>
            /// <param name="key">Key to find. The key is removed from <paramref name="dictionary"/> if it is present.</param>
            /// <param name="value">When this method returns, contains the object removed from the <c><paramref name="dictionary"/></c>, or the default value of the value type if it does not exist in the dictionary.</param>
            /// <returns><c>true</c> if the value is found and the corresponding key-value pair was successfully removed from <paramref name="dictionary"/>, <c>false</c> if value wasn't found.</returns>
            public static bool TryGetValueAndRemove<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, out TValue value)
        {
            value = default;
            if ((dictionary != null) && dictionary.TryGetValue(key, out value))
            {
                dictionary.Remove(key);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the value of the specified <paramref name="key"/> to <paramref name="newValue"/> and returns a value indicating whether <paramref name="dictionary"/> contained a such key prior to replacement.
        /// </summary>
        /// <typeparam name="TKey">Type of dictionary item key.</typeparam>
        /// <typeparam name="TValue">Type of dictionary item values.</typeparam>
        /// <param name="dictionary">Dictionary to replace value in.</param>
        /// <param name="key">The <typeparamref name="TKey"/>, whose <typeparamref name="TValue"/> is to be replaced in the <paramref name="dictionary"/>.</param>
        /// <param name="newValue">Replacement value.</param>
        /// <param name="oldValue">When this method returns, contains the value of replaced value if <paramref name="key"/> was present, or the default value if a such key was not found in <paramref name="dictionary"/>.</param>
        /// <returns><c>true</c> if the <paramref name="dictionary"/> contained the specified <paramref name="key"/> and its value was replaced with <paramref name="newValue"/>, <c>false</c> otherwise.</returns>
        public static bool TryReplaceValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue newValue, out TValue oldValue)
        {
            if (dictionary == null)
            {
                oldValue = default;
                return false;
            }
            bool result = dictionary.TryGetValue(key, out oldValue);
            dictionary[key] = newValue;
            return result;
        }

        #endregion // modification

        #region add

        /// <summary>
        /// Adds the specified <typeparamref name="TKey"/> and <typeparamref name="TValue"/> to the <see cref="IDictionary{TKey, TValue}"/>.
        /// </summary>
        /// <param name="dictionary">The <see cref="IDictionary{TKey, TValue}"/> to add key/value pair to.</param>
        /// <param name="keyValuePair">The <see cref="KeyValuePair{TKey, TValue}"/> to add.</param>
        /// <typeparam name="TKey">Type of dictionary item key.</typeparam>
        /// <typeparam name="TValue">Type of dictionary item values.</typeparam>
        public static void Add<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, in KeyValuePair<TKey, TValue> keyValuePair)
        {
            dictionary.Add(keyValuePair.Key, keyValuePair.Value);
        }

        /// <summary>
        /// Adds the elements of the specified collection to the <see cref="IDictionary{TKey, TValue}"/>.
        /// </summary>
        /// <param name="dictionary">The <see cref="IDictionary{TKey, TValue}"/> to add elements to.</param>
        /// <param name="items">The <see cref="IEnumerable{T}"/> whose elements should be added to the <paramref name="dictionary"/>.</param>
        /// <typeparam name="TKey">Type of dictionary item key.</typeparam>
        /// <typeparam name="TValue">Type of dictionary item values.</typeparam>
        /// <exception cref="ArgumentNullException">dictionary is <c>null</c> or items is <c>null</c>.</exception>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException(nameof(dictionary));
            }

            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            foreach (var item in items)
            {
                dictionary.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Clears the specified dictionary and adds content from a specified key-value pairs of values.
        /// </summary>
        /// <typeparam name="TKey">Type of keys in the specified dictionary.</typeparam>
        /// <typeparam name="TValue">Type of values in the specified dictionary.</typeparam>
        /// <param name="dictionary">Dictionary to clear.</param>
        /// <param name="content">Key-value pairs to add to the specified dictionary.</param>
        /// <returns><see cref="ICollection{T}.Count"/> of items in the specified <paramref name="dictionary"/>.</returns>
        public static int? ResetWith<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> content)
        {
            if (dictionary == null)
            {
                return null;
            }
            dictionary.Clear();
            if (content != null)
            {
                foreach (KeyValuePair<TKey, TValue> kvp in content)
                {
                    dictionary[kvp.Key] = kvp.Value;
                }
            }

            return dictionary.Count;
        }
        #endregion // add

        #region get value by key - active versions

        /// <summary>
        /// Checks if the specified dictionary contains the specified key, then executes the action stored under that key.
        /// </summary>
        /// <typeparam name="TKey">Type of <see cref="IDictionary{TKey, TValue}"/> keys.</typeparam>
        /// <typeparam name="TArg">Type of parameter the delegates in <paramref name="dictionary"/> accept.</typeparam>
        /// <param name="dictionary">Dictionary to retrieve the value.</param>
        /// <param name="key">Key of the action in <paramref name="dictionary"/> to execute.</param>
        /// <param name="arg">Item to pass to a <see cref="Action{T}"/> value in <paramref name="dictionary"/>, identified by a <paramref name="key"/> in <paramref name="dictionary"/>.</param>
        /// <returns><c>true</c> if the <paramref name="dictionary"/> key was located and its action executed, <c>false</c> otherwise.</returns>
        public static bool ExecuteMatching<TKey, TArg>(this IDictionary<TKey, Action<TArg>> dictionary, TKey key, TArg arg)
        {
            if (dictionary.TryGetValue(key, out Action<TArg> item))
            {
                item(arg);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the specified dictionary contains the specified key, then executes the function stored under that key.
        /// </summary>
        /// <typeparam name="TKey">Type of Dictionary keys.</typeparam>
        /// <typeparam name="TArg">Type of parameter the delegates in <paramref name="dictionary"/> accept.</typeparam>
        /// <typeparam name="TResult">Type of result produced by the <see cref="Func{T, TResult}"/> value identified by <paramref name="key"/> in <paramref name="dictionary"/></typeparam>
        /// <param name="dictionary">Dictionary to retrieve the value.</param>
        /// <param name="key">Key of the function in <paramref name="dictionary"/> to execute.</param>
        /// <param name="arg">Item to pass to a <see cref="Func{T, TResult}"/> value in <paramref name="dictionary"/>, identified by a <paramref name="key"/> in <paramref name="dictionary"/>.</param>
        /// <param name="result">Result of callback, or the default value of <typeparamref name="TResult"/> in case the key was not found.</param>
        /// <returns><c>true</c> if the <paramref name="dictionary"/> key was located and its function executed, <c>false</c> otherwise.</returns>
        public static bool ExecuteMatching<TKey, TArg, TResult>(this IDictionary<TKey, Func<TArg, TResult>> dictionary, TKey key, TArg arg, out TResult result)
        {
            if (dictionary.TryGetValue(key, out Func<TArg, TResult> item))
            {
                result = item(arg);
                return true;
            }
            result = default;
            return false;
        }
        #endregion // get value by key - active versions


        /// <summary>
        /// Exposes the entries of a non-generic dictionary as a typed sequence.
        /// </summary>
        /// <param name="dictionary">Dictionary to enumerate.</param>
        /// <returns>Enumerable of each <see cref="DictionaryEntry"/>.</returns>
        public static IEnumerable<DictionaryEntry> Entries(this System.Collections.IDictionary dictionary)
        {
            return new DictionaryEntryEnumerable(dictionary);
        }

        sealed class DictionaryEnumerator : System.Collections.Generic.IEnumerator<System.Collections.DictionaryEntry>
            , IEnumerator
        {
            private readonly IDictionaryEnumerator _real;
            public DictionaryEnumerator(IDictionaryEnumerator real)
            {
                _real = real;
            }

            public DictionaryEntry Current => _real.Entry;
            object IEnumerator.Current => _real.Entry;
            public bool MoveNext()
            {
                return _real.MoveNext();
            }

            public void Reset() => _real.Reset();
            void IDisposable.Dispose() { /* nothing to do here */ }
        }

        private sealed class DictionaryEntryEnumerable : System.Collections.Generic.IEnumerable<System.Collections.DictionaryEntry>, IEnumerable
        {
            private readonly System.Collections.IDictionary _dictionary;

            public DictionaryEntryEnumerable(System.Collections.IDictionary dictionary) { _dictionary = dictionary; }
            public IEnumerator<System.Collections.DictionaryEntry> GetEnumerator() => new DictionaryEnumerator(_dictionary.GetEnumerator());
            IEnumerator IEnumerable.GetEnumerator() => _dictionary.GetEnumerator();
        }
    }
}
