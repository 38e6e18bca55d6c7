/*
 * IDataObject extensions that read drag or clipboard data by CLR type, either as a single T or as
 * a T[] array, optionally filtered by a predicate. Most typed methods route through
 * TryGetMultiDataConditionalInternal, choosing behaviour with two flags: whether to only test
 * existence and whether to also look for an array form. A null data object counts as no data,
 * while a null condition throws ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using QuadeRex;

namespace Ellevo.Presentation
{
    public static class DragDropUtilities
    {
        /// <summary>
        /// For a null data object the comparison sees null, not true, so the result is false.
        /// </summary>
        public static bool HasData<T>(this IDataObject data)
            => data?.GetDataPresent(typeof(T))
            == true;

        /// <summary>
        /// Looks only at a single stored T, never at a T[], and applies the condition to the cast
        /// value.
        /// </summary>
        public static bool HasDataWhere<T>(this IDataObject data, Predicate<T> condition)
            => condition == null
                ? throw new ArgumentNullException(nameof(condition))
                : (data != null
                    && data.GetDataPresent(typeof(T))
                    && condition(
                        (T)data.GetData(typeof(T))));

        /// <summary>
        /// Checks for T or T[]; any non-null result from the helper means found.
        /// </summary>
        public static bool HasMultiData<T>(this IDataObject data)
            => TryGetMultiDataConditionalInternal<T>(data, true, true, null)
            != null;

        public static bool HasMultiDataWhere<T>(this IDataObject data, Func<T, bool> condition)
            => condition == null
                ? throw new ArgumentNullException(nameof(condition))
                : TryGetMultiDataConditionalInternal<T>(data, true, true, condition)
                != null;

        /// <summary>
        /// Single T only; returns fallbackValue when it is absent or fails the condition.
        /// </summary>
        public static T TryGetData<T>(this IDataObject data, T fallbackValue = default)
            => TryGetMultiDataConditionalInternal<T>(data, false, false, null)
                .TryFirstOrDefault(fallbackValue);

        public static T TryGetDataWhere<T>(this IDataObject data, Func<T, bool> condition, T fallbackValue = default)
            => condition == null
                ? throw new ArgumentNullException(nameof(condition))
                : TryGetMultiDataConditionalInternal<T>(data, false, false, condition)
              .TryFirstOrDefault(fallbackValue);

        /// <summary>
        /// A single T comes back as a one-element array; otherwise the stored T[]; null when
        /// neither is present.
        /// </summary>
        public static T[] TryGetMultiData<T>(this IDataObject data)
            => TryGetMultiDataConditionalInternal<T>(data, false, true, null);

        public static T[] TryGetMultiDataWhere<T>(this IDataObject data, Func<T, bool> condition)
            => condition == null
                ? throw new ArgumentNullException(nameof(condition))
                : TryGetMultiDataConditionalInternal<T>(data, false, true, condition);

        /// <summary>
        /// Returns defaultValue for a null or empty sequence, otherwise the first element.
        /// </summary>
        private static T TryFirstOrDefault<T>(this IEnumerable<T> collection, T defaultValue)
        {
            if (collection == null)
                return defaultValue;

            var enumerator = collection.GetEnumerator();

            return enumerator.MoveNext()
                ? enumerator.Current
                : defaultValue;
        }

        #region IDataObject Format Utilities (non-generic)

        /// <summary>
        /// Returns true at the first present format; false for null data or an empty format list.
        /// </summary>
        public static bool HasDataFormat(this IDataObject data, params string[] dataFormats)
        {
            if (data != null)
            {
                for (int i = 0; i < dataFormats.Length; i++)
                {
                    if (data.GetDataPresent(dataFormats[i]))
                        return true;
                }
            }

            return false;
        }

        #endregion

        #region IDataObject Extensions

        /// <summary>
        /// Text is preferred over CSV; the as-cast yields null when the stored value is not a
        /// string.
        /// </summary>
        public static string TryGetTextOrCSV(this IDataObject data)
        {
            if (data.GetDataPresent(DataFormats.Text))
                return data.GetData(DataFormats.Text) as string;

            if (data.GetDataPresent(DataFormats.CommaSeparatedValue))
                return data.GetData(DataFormats.CommaSeparatedValue) as string;

            return null;
        }

        /// <summary>
        /// Looks for a single T first and then, if attemptArray is set, a T[]. A single value that
        /// fails the condition falls through to the array lookup. An empty array, or one with no
        /// matching element, gives null. Example: stored T[] {1, 5, 8} with x &gt; 4 returns {5,
        /// 8}; with x &gt; 10 it returns null.
        /// </summary>
        private static T[] TryGetMultiDataConditionalInternal<T>(
            IDataObject data,
            bool justTestExistence,
            bool attemptArray,
            Func<T, bool> condition)
        {
            if (data != null)
            {
                var t = typeof(T);
                if (data.GetDataPresent(t))
                {
                    // Pure existence checks with no condition return without reading the data;
                    // with a condition the data is read and filtered.
                    if (justTestExistence && condition == null)
                        return QuadeRex.Collections.EmptyArray<T>.Instance;

                    T elem = (T)data.GetData(t);
                    if (condition == null || condition(elem))
                        return new T[] { elem };
                }

                if (attemptArray)
                {
                    t = typeof(T[]);
                    if (data.GetDataPresent(t))
                    {
                        if (justTestExistence && condition == null)
                            return QuadeRex.Collections.EmptyArray<T>.Instance;

                        if (data.GetData(t) is T[] array
                            && array.Length > 0)
                        {
                            if (condition == null)
                            {
                                // Returns the array GetData produced, without copying it here.
                                return array;
                            }
                            else
                            {
                                var list = new List<T>(array.Length);
                                for (int i = 0; i < array.Length; i++)
                                {
                                    var elem = array[i];
                                    if (condition(elem))
                                        list.Add(elem);
                                }

                                if (list.Count > 0)
                                    return list.ToArray();
                            }
                        }
                    }
                }
            }

            return null;
        }

        #endregion
    }
}
