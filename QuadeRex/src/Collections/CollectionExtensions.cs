using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static QuadeRex.Collections.EnumerableExtensions;

namespace QuadeRex.Collections
{
    /// <summary>
    /// Operations on collections.
    /// </summary>
    public static class CollectionExtensions
    {

        #region contents inspection

        /// <summary>
        /// Tests if specified collection does not contain any items.
        /// </summary>
        /// <typeparam name="T">Type of items.</typeparam>
        /// <param name="collection">Collection to test.</param>
        /// <returns><c>true</c> if <paramref name="collection"/> is null or contains no items, <c>false</c> otherwise.</returns>
        public static bool IsEmpty<T>(this ICollection<T> collection)
        {
            return ! (collection != null && collection.Count > 0);
        }

        /// <summary>
        /// Tests if specified sequence does not contain any items.
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return !items.IsNonEmpty();
        }

        /// <summary>
        /// Tests if specified collection contains at least one item.
        /// </summary>
        /// <typeparam name="T">Type of items.</typeparam>
        /// <param name="collection">Collection to test.</param>
        /// <returns><c>true</c> if <paramref name="collection"/> contains at least one item, <c>false</c> if it is null or does not contain any items.</returns>
        public static bool IsNonEmpty<T>(this ICollection<T> collection)
        {
            return collection != null && collection.Count > 0;
        }

        /// <summary>
        /// Tests if collection contains any items, and if there is no such items, provides <c>null</c> in its place.
        /// </summary>
        /// <typeparam name="T">Type of assumed collection.</typeparam>
        /// <param name="collection">Collection to test</param>
        /// <returns><paramref name="collection"/> if <paramref name="collection"/> is not null and contains at least one item, <c>null</c> otherwise.</returns>
        public static T NullIfEmpty<T>(this T collection)
            where T : System.Collections.ICollection
        {
            return (collection != null && collection.Count > 0) ? collection : default;
        }

        /// <summary>
        /// Validates specified zero-based index against the specified generic collection's item count.
        /// </summary>
        /// <param name="collection">Collection to check validity of <paramref name="index"/> against.</param>
        /// <param name="index">Index to test for validity.</param>
        /// <returns><c>true</c> if <paramref name="index"/> designates a valid index into <paramref name="collection"/>, <c>false</c> otherwise.</returns>
        public static bool IsValidIndex(ICollection collection, int index)
        {
            if(collection == null)
            {
                return false;
            }
            return (index >= 0 && index < collection.Count);
        }

        /// <summary>
        /// Validates specified zero-based index against the specified generic collection's item count.
        /// </summary>
        /// <param name="collection">Collection to check validity of <paramref name="index"/> against.</param>
        /// <param name="index">Index to test for validity.</param>
        /// <returns><c>true</c> if <paramref name="index"/> has a value and designates a valid index into <paramref name="collection"/>, <c>false</c> otherwise.</returns>
        public static bool IsValidIndex(ICollection collection, int? index)
        {
            return index.HasValue && (collection is ICollection) && (index >= 0 && index < collection.Count);
        }

        /// <summary>
        /// Validates specified zero-based index against the specified generic collection's item count.
        /// </summary>
        /// <typeparam name="T">Type of items in <paramref name="collection"/>.</typeparam>
        /// <param name="collection">Collection to check validity of <paramref name="index"/> against.</param>
        /// <param name="index">Index to test for validity.</param>
        /// <returns><c>true</c> if <paramref name="index"/> designates a valid index into <paramref name="collection"/>, <c>false</c> otherwise.</returns>
        public static bool IsValidIndex<T>(this ICollection<T> collection, int index)
        {
            if (collection == null)
            {
                return false;
            }
            return (index >= 0 && index < collection.Count);
        }

        /// <summary>
        /// Validates specified zero-based index against the specified generic collection's item count.
        /// </summary>
        /// <typeparam name="T">Type of items in <paramref name="collection"/>.</typeparam>
        /// <param name="collection">Collection to check validity of <paramref name="index"/> against.</param>
        /// <param name="index">Index to test for validity.</param>
        /// <returns><c>true</c> if <paramref name="index"/> has a value and designates a valid index into <paramref name="collection"/>, <c>false</c> otherwise.</returns>
        public static bool IsValidIndex<T>(this ICollection<T> collection, int? index)
        {
            return index.HasValue && (collection is ICollection<T>) && (index >= 0 && index < collection.Count);
        }

        /// <summary>
        /// Tests if the collection contains the specified item by reference.
        /// </summary>
        /// <typeparam name="T">Type of items in <paramref name="collection"/>.</typeparam>
        /// <param name="collection">Collection to test.</param>
        /// <param name="item">Item to test by reference existence within the collection.</param>
        /// <returns><c>true</c> if the collection contains the item by reference, <c>false</c> otherwise.</returns>
        /// <remarks>
        /// Descriptively, the C# equivalent of Visual Basic's "is" operator.
        /// </remarks>
        public static bool ContainsByRef<T>(this ICollection<T> collection, T item) where T : class
        {
            if (collection == null)
            {
                return false;
            }

            foreach (T element in collection)
            {
                if (element == item) // yes, on purpose, no "ReferenceEquals" call would be necessary
                {
                    return true;
                }
            }
            return false;
        }
        #endregion // contents inspection

        #region adapted element insertion
        /// <summary>
        /// Attempts to add an item to the specified collection if it <see cref="Object.GetType()"/>s the same as the item to add.
        /// </summary>
        /// <typeparam name="T">Type of the specified collection.</typeparam>
        /// <param name="list">Collection to add the item to.</param>
        /// <param name="item">Item to add to <paramref name="list"/>.</param>
        /// <returns><c>true</c> if the item was added to the specified collection instance, <c>false</c> otherwise.</returns>
        public static bool TryAddIfMatchingType<T>(this ICollection<T> list, object item)
        {
            if (list == null)
            {
                return false;
            }

            if (item is T item1)
            {
                list.Add(item1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Attempts to add the <see cref="Nullable{T}.Value"/> of a nullable value to this collection if it <see cref="Nullable{T}.HasValue"/>.
        /// </summary>
        /// <typeparam name="T">Element type of this collection.</typeparam>
        /// <param name="collection">This collection instance.</param>
        /// <param name="value">Nullable value to append <see cref="Nullable{T}.Value"/> of to this collection if <c>this</c> <paramref name="value"/>'s <see cref="Nullable{T}.HasValue"/> property is <b>true</b>.</param>
        /// <returns><c>true</c> if the <paramref name="value"/> had value and thus successfully has been added to <paramref name="collection"/>, <c>false</c> otherwise.</returns>
        public static bool AddIfHasValue<T>(this ICollection<T> collection, T? value)
            where T : struct
        {
            if (value.HasValue)
            {
                collection.Add(value.Value);
                return true;
            }
            return false;
        }
        #endregion // adapted element insertion

        #region collection resetters
        /// <summary>
        /// Clears this collection and adds the specified items.
        /// </summary>
        /// <typeparam name="T">Type of items in the specified collection.</typeparam>
        /// <param name="collection">Collection to clear and use to add the specified items to.</param>
        /// <param name="content">Items to put into <paramref name="collection"/>.</param>
        /// <returns>New <see cref="ICollection.Count"/> of items in this collection if not <c>null</c>.</returns>
        public static int? ResetWith<T>(this ICollection<T> collection, IEnumerable<T> content)
        {
            if (collection == null)
            {
                return null;
            }

            collection.Clear();
            if (content != null)
            {
                foreach (T element in content)
                {
                    collection.Add(element);
                }
            }
            return collection.Count;
        }

        


        /// <summary>
        /// Clears this collection and re-fills it with a subset of from a <see cref="IEnumerable"/> collection of arbitrary types based on a specified <see cref="Predicate{T}"/>.
        /// </summary>
        /// <typeparam name="T">Type of items to admit.</typeparam>
        /// <param name="list">List to contain the items.</param>
        /// <param name="items">Collection to take items from</param>
        /// <param name="condition">Condition to check items against.</param>
        /// <returns>New <see cref="ICollection.Count"/> of items in this list if not <c>null</c>; -1 if this collection was <c>null</c>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="condition"/> was <c>null</c>.</exception>
        public static int ResetWithMatchingFrom<T>(this ICollection<T> list, IEnumerable items, Predicate<T> condition)
        {
            if (condition == null)
            {
                throw new ArgumentNullException(nameof(condition));
            }

            return ResetWithMatchingFromInternal(list, items, condition);           
        }


        /// <summary>
        /// Clears this collection and re-fills it with a subset of from a <see cref="IEnumerable"/> collection of arbitrary types based on a specified <see cref="Predicate{T}"/>.
        /// </summary>
        /// <typeparam name="T">Type of items to admit.</typeparam>
        /// <param name="list">List to contain the items.</param>
        /// <param name="items">Collection to take items from</param>
        /// <param name="condition">Condition to check items against; if this is <c>null</c> all <paramref name="items"/> of the correct type are set into <paramref name="list"/>.</param>
        /// <returns>New <see cref="ICollection.Count"/> of items in this list if not <c>null</c>; -1 if this collection was <c>null</c>.</returns>
        internal static int ResetWithMatchingFromInternal<T>(ICollection<T> list, IEnumerable items, Predicate<T> condition)
        {
            bool Tautology(T d) => true;

            if (list == null)
            {
                return -1;
            }

            list.Clear();

            if (condition == null)
            {
                condition = Tautology;
            }

            foreach (object serializedItem in items)
            {
                if (serializedItem is T item)
                {
                    if (condition(item))
                    {
                        list.Add(item);
                    }
                }
            }
            return list.Count;
        }

        #endregion // collection resetters

        #region collection value getters

        /// <summary>
        /// Generates the content of this collection as a 0-based array.
        /// </summary>
        /// <typeparam name="T">Type of items in the specified collection.</typeparam>
        /// <param name="collection">Collection to generate the array from.</param>
        /// <returns>A 0-based array containing the each <paramref name="collection"/> item by index, or <c>null</c> if <paramref name="collection"/> is <c>null</c>.</returns>
        public static T[] ToArray<T>(this ICollection<T> collection)
        {
            if (collection == null)
            {
                return null;
            }
            T[] result = new T[collection.Count];
            collection.CopyTo(result, 0);
            return result;
        }
        #endregion // collection value getters

        #region disposal

        /// <summary>
        /// Disposes of all items in the specified <see cref="ICollection{T}"/> instance of <see cref="IDisposable"/>-implementing values.
        /// </summary>
        /// <typeparam name="TKey">Type of keys.</typeparam>
        /// <typeparam name="TValue">Type of values, must implement <see cref="IDisposable"/>.</typeparam>
        /// <param name="collection">Collection to call <see cref="IDisposable.Dispose()"/> on on all of its items.</param>
        /// <returns>Count of items disposed of in the specified collection instance.</returns>
        /// <seealso cref="ClearAndDisposeAll{TKey, TValue}(ICollection{KeyValuePair{TKey, TValue}})"/>
        public static int? DisposeAll<TKey, TValue>(this ICollection<KeyValuePair<TKey, TValue>> collection)
            where TValue : IDisposable
        {
            if (collection == null)
            {
                return null;
            }

            int c = 0;
            KeyValuePair<TKey, TValue>[] array = collection.ToArray();
            foreach (KeyValuePair<TKey, TValue> MadeInEurope in array)
            {
                IDisposable value = MadeInEurope.Value; // no casting needed thanks to where TValue : IDisposable light magic
                if (value != null)
                {
                    value.Dispose();
                    ++c;
                }
            }
            return c;
        }

        /// <summary>
        /// Disposes of all items in the specified <see cref="ICollection{T}"/> instance of <see cref="IDisposable"/>-implementing items.
        /// </summary>
        /// <typeparam name="T">Type of items to act upon.</typeparam>
        /// <param name="collection">Collection to call <see cref="IDisposable.Dispose()"/> on on all of its items, then
        /// calling <see cref="ICollection{T}.Clear()"/> to delete references to all disposed of items.</param>
        /// <returns>Count of items disposed within the <paramref name="collection"/> specified.</returns>
        public static int? ClearAndDisposeAll<T>(this ICollection<T> collection)
            where T : IDisposable
        {
            if (collection == null)
            {
                return null;
            }

            Int32? result = collection.DisposeAll();
            collection.Clear();
            return result;
        }

        /// <summary>
        /// Disposes of all values in the specified <see cref="ICollection{T}"/> instance of <see cref="IDisposable"/>-implementing values,
        /// then calls <see cref="ICollection{T}.Clear"/> on the specified collection.
        /// </summary>
        /// <typeparam name="TKey">Type of keys.</typeparam>
        /// <typeparam name="TValue">Type of values, must implement <see cref="IDisposable"/>.</typeparam>
        /// <param name="collection">Collection to call <see cref="IDisposable.Dispose()"/> on on all of its values,
        /// then calling <see cref="ICollection{T}.Clear()"/> to remove references to all disposed of values.</param>
        /// <returns>Count of items disposed of.</returns>
        /// <seealso cref="DisposeAll{TKey, TValue}(ICollection{KeyValuePair{TKey, TValue}})"/>
        public static int? ClearAndDisposeAll<TKey, TValue>(this ICollection<KeyValuePair<TKey, TValue>> collection)
            where TValue : IDisposable
        {
            if (collection == null)
            {
                return null;
            }

            Int32? result = collection.DisposeAll();
            collection.Clear();
            return result;
        }
        #endregion // disposal

        #region queue
        /// <summary>
        /// Attempts to dequeue an item from the head of a queue.
        /// </summary>
        /// <typeparam name="T">Type of items in the specified queue.</typeparam>
        /// <param name="queue">Queue to attempt to dequeue item from.</param>
        /// <param name="result">When this method returns, the value of an item dequeued from the specified <paramref name="queue"/> or its default value if <paramref name="queue"/> is <c>null</c> or <see cref="Queue{T}.Count"/> is 0.</param>
        /// <returns><c>true</c> if an item was successfully dequeued, <c>false</c> if the queue was already empty.</returns>
        public static bool TryDequeue<T>(this Queue<T> queue, out T result)
        {
            if (queue?.Count > 0)
            {
                result = queue.Dequeue();
                return true;
            }
            result = default;
            return false;
        }
        #endregion // queue

    }
}
