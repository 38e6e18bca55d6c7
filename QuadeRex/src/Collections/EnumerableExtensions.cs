using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Collections
{
    /// <summary>
    /// A test on an item passed by reference.
    /// </summary>
    public delegate bool PredicateByRef<T>(in T item);

    /// <summary>
    /// Operations on sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        public static ReadOnlyArray<T> ToReadOnlyArray<T>(this IEnumerable<T> items) => new ReadOnlyArray<T>(items);

        public static ReadOnlyMap<TKey, TValue> ToReadOnlyMap<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> entries) =>
            new ReadOnlyMap<TKey, TValue>(entries, (entries as Dictionary<TKey, TValue>)?.Comparer);

        public static T? FirstOrNull<T>(this IEnumerable<T> items) where T : struct
        {
            foreach (var item in items)
                return item;

            return null;
        }

        public static T? FirstOrNull<T>(this IEnumerable<T> items, Func<T, bool> predicate) where T : struct
        {
            foreach (var item in items)
            {
                if (predicate(item))
                    return item;
            }

            return null;
        }

        public static T? LastOrNull<T>(this IEnumerable<T> items) where T : struct
        {
            T? last = null;
            foreach (var item in items)
                last = item;

            return last;
        }

        /// <summary>
        /// The sequence, or an empty one for null.
        /// </summary>
        public static IEnumerable<T> Safe<T>(this IEnumerable<T> items) => items ?? EmptyEnumerable<T>.Instance;

        /// <summary>
        /// The string, or an empty one for null.
        /// </summary>
        public static string Safe(this string s) => s ?? string.Empty;

        public static bool IsNonEmpty<T>(this IEnumerable<T> items) => items != null && items.Any();

        /// <summary>
        /// Takes the only item of the sequence. An empty sequence fails unless <paramref name="failIfEmpty"/> is false,
        /// in which case it succeeds with the default value.
        /// </summary>
        public static bool TakeIfSingle<T>(this IEnumerable<T> items, out T single, bool failIfEmpty = true)
        {
            single = default;
            using (var enumerator = items.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    return !failIfEmpty;

                var first = enumerator.Current;
                if (enumerator.MoveNext())
                    return false;

                single = first;
                return true;
            }
        }

        /// <summary>
        /// Compares two sequences item by item; two nulls are equal.
        /// </summary>
        public static bool SequenceEqualEx<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            if (ReferenceEquals(first, second))
                return true;

            return first != null && second != null && first.SequenceEqual(second);
        }

        public static IEnumerable<T> WhereByRef<T>(this ReadOnlyArray<T> items, PredicateByRef<T> predicate)
        {
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (predicate(in item))
                    yield return item;
            }
        }

        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (var item in items)
            {
                if (predicate(item))
                    return index;

                index++;
            }

            return -1;
        }

        public static int LastIndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            int index = 0, last = -1;
            foreach (var item in items)
            {
                if (predicate(item))
                    last = index;

                index++;
            }

            return last;
        }

        public static int IndexOfKey<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> entries, TKey key)
        {
            var comparer = EqualityComparer<TKey>.Default;
            return entries.IndexOf(entry => comparer.Equals(entry.Key, key));
        }

        /// <summary>
        /// The item followed by the others, each once.
        /// </summary>
        public static IEnumerable<T> Merge<T>(this T first, IEnumerable<T> others) => new[] { first }.Concat(others).Distinct();

        /// <summary>
        /// Disposes of all items of the sequence; returns how many were disposed of, or null for a null sequence.
        /// </summary>
        public static int? DisposeAll<T>(this IEnumerable<T> items)
            where T : IDisposable
        {
            if (items == null)
                return null;

            int count = 0;
            foreach (var item in items.ToArray())
            {
                if (item != null)
                {
                    item.Dispose();
                    ++count;
                }
            }

            return count;
        }

        /// <summary>
        /// The items' texts, joined by the delimiter.
        /// </summary>
        public static string AsDelimitedString<T>(this IEnumerable<T> items, string delimiter) => string.Join(delimiter, items);

        /// <summary>
        /// Runs the action on each item.
        /// </summary>
        public static void Iter<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Runs the action on each item and its index.
        /// </summary>
        public static void Iteri<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            int index = 0;
            foreach (var item in items)
                action(item, index++);
        }

        public static SingleEnumerable<T> AsEnumerable<T>(this T item) => new SingleEnumerable<T>(item);

        /// <summary>
        /// What the selector makes of each item, leaving out nulls.
        /// </summary>
        public static IEnumerable<TResult> SelectNonNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
            where TResult : class
            => items.Select(selector).Where(result => result != null);

        /// <summary>
        /// The items for which the predicate does not hold.
        /// </summary>
        public static IEnumerable<T> WhereNot<T>(this IEnumerable<T> items, Func<T, bool> predicate) => items.Where(item => !predicate(item));

        /// <summary>
        /// Whether the sequence holds at least count items (enumerates no further).
        /// </summary>
        public static bool HasAtLeast<T>(this IEnumerable<T> items, int count) => count <= 0 || items.Skip(count - 1).Any();

        /// <summary>
        /// The items, followed by the item when the condition holds.
        /// </summary>
        public static IEnumerable<T> AppendIf<T>(this IEnumerable<T> items, bool condition, T item) => condition ? items.Append(item) : items;

        /// <summary>
        /// The items in a new list, sorted by the comparison or else by their default order; none when there are no items.
        /// </summary>
        public static List<T> ToSortedList<T>(this IEnumerable<T> items, Comparison<T> comparison = null)
        {
            if (items == null)
                return null;
            var list = new List<T>(items);
            if (comparison == null)
                list.Sort();
            else
                list.Sort(comparison);
            return list;
        }

        public static SortedDictionary<TKey, TValue> ToSortedDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> entries)
        {
            var dictionary = new SortedDictionary<TKey, TValue>();
            foreach (var entry in entries)
                dictionary.Add(entry.Key, entry.Value);
            return dictionary;
        }

        /// <summary>
        /// The items that are in every sequence, in the order of the first; none when there is no sequence.
        /// </summary>
        public static IEnumerable<T> IntersectMany<T>(this IEnumerable<IEnumerable<T>> sequences)
        {
            IEnumerable<T> result = null;
            foreach (var sequence in sequences)
                result = result == null ? sequence.Distinct() : result.Intersect(sequence);
            return result?.ToList() ?? (IEnumerable<T>)EmptyEnumerable<T>.Instance;
        }

        /// <summary>
        /// Joins two sequences that are in the order of their keys (the key's default order): a result for each key of
        /// either, in that order, with the default value for the side that lacks the key.
        /// </summary>
        public static IEnumerable<TResult> FullOuterJoinSorted<TLeft, TRight, TKey, TResult>(this IEnumerable<TLeft> left, IEnumerable<TRight> right,
            Func<TLeft, TKey> leftKeySelector, Func<TRight, TKey> rightKeySelector, Func<TLeft, TRight, TResult> resultSelector)
        {
            var comparer = Comparer<TKey>.Default;
            using var leftItems = left.GetEnumerator();
            using var rightItems = right.GetEnumerator();
            bool hasLeft = leftItems.MoveNext(), hasRight = rightItems.MoveNext();
            while (hasLeft || hasRight)
            {
                int order = !hasLeft ? 1 : !hasRight ? -1 : comparer.Compare(leftKeySelector(leftItems.Current), rightKeySelector(rightItems.Current));
                yield return resultSelector(order <= 0 ? leftItems.Current : default, order >= 0 ? rightItems.Current : default);
                if (order <= 0)
                    hasLeft = leftItems.MoveNext();
                if (order >= 0)
                    hasRight = rightItems.MoveNext();
            }
        }

        /// <summary>
        /// Enumerates the items as the type they derive from.
        /// </summary>
        public static IEnumerator<TTo> Downcast<TFrom, TTo>(this IEnumerable<TFrom> items) where TFrom : TTo
        {
            foreach (var item in items)
                yield return item;
        }

        /// <summary>
        /// A sequence of one item.
        /// </summary>
        public sealed class SingleEnumerable<T> : IEnumerable<T>
        {
            private readonly T _item;

            public SingleEnumerable(T item)
            {
                _item = item;
            }

            public IEnumerator<T> GetEnumerator()
            {
                yield return _item;
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
