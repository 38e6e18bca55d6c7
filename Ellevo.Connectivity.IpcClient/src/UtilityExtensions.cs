/*
 * Small sequence helpers. One materialises a sequence but returns null for both a null and an
 * empty input, and the other lazily yields the items that a predicate rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class UtilityExtensions
    {
        public static T[] ToArray_NullIfEmpty<T>(this IEnumerable<T> collection)
        {
            if (collection is null)
                return null;

            var array = collection.ToArray();

            if (array.Length == 0)
                return null;

            return array;
        }

        /// <summary>
        /// Execution is deferred, so the collection and the predicate are first used when
        /// enumeration starts. A null collection therefore throws at that point, not at the call.
        /// </summary>
        public static IEnumerable<T> WhereNot<T>(this IEnumerable<T> collection, Func<T, bool> predicate)
        {
            foreach (var item in collection)
            {
                if (!predicate(item))
                    yield return item;
            }
        }
    }
}
