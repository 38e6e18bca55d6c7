using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;

namespace Ellevo.Data
{
    public static class DataSourceExtensions
    {
        public static IEnumerable<DateTime> GetDates(
            this TimeSeries timeSeries,
            DateTime from)
        {
            return timeSeries.GetDates(from, DateTime.MaxValue);
        }

        public static IEnumerable<DateTime> GetDates(
            this TimeSeries timeSeries,
            DateTime from,
            DateTime to)
        {
            using (var iterator = timeSeries.From(from))
            {
                foreach (var date in iterator
                     .AsEnumerableNoCopy()
                     .Select(reader => reader.Time)
                     .Where(time => time >= from)
                     .TakeWhile(time => time <= to))
                    yield return date;
            }
        }

        /// <summary>
        /// Enumerates all relevant dates (DateTime) for the given TimeSeries.
        /// </summary>
        /// <param name="timeSeries">The historical prices.</param>
        /// <returns>An enumeration of all times where a quote is placed.</returns>
        public static IEnumerable<DateTime> GetDates(this TimeSeries timeSeries)
        {
            if (WithSynchronizationStatusHelpers.IsStable(timeSeries))
            {
                using (var timeIterator = timeSeries.GetIterator())
                {
                    if (timeIterator.IsOnHead && !((System.Collections.IEnumerator)timeIterator).MoveNext()) yield break;

                    do
                    {
                        yield return timeIterator.Current.Time;
                    }
                    while (((System.Collections.IEnumerator)timeIterator).MoveNext());
                }
            }
        }

        /// <summary>
        /// Gets a sorted set of dates from a collection of TimeSeries instances.
        /// </summary>
        /// <param name="timeSeries">The collection of TimeSeries instances to get dates from.</param>
        /// <returns>A sorted set of dates combined from all the supplied <see cref="TimeSeries"/> instances.</returns>
        /// <remarks>
        /// If the timeSeries parameter is null this method returns an empty enumeration.
        /// </remarks>
        public static SortedSet<DateTime> GetDates(this IEnumerable<TimeSeries> timeSeries)
        {
            if (timeSeries == null) return new SortedSet<DateTime>();
            using (var enumerator = timeSeries.GetEnumerator())
            {
                if (enumerator.MoveNext())
                {
                    var result = new SortedSet<DateTime>(enumerator.Current.GetDates());

                    while (enumerator.MoveNext())
                    {
                        result.UnionWith(enumerator.Current.GetDates());
                    }

                    return result;
                }
            }

            return new SortedSet<DateTime>();
        }

        /// <summary>
        /// Enumerates the given Iterator object.
        /// </summary>
        /// <typeparam name="T">The type of the items in the given Iterator object.</typeparam>
        /// <param name="iterator">The Iterator object to enumerate.</param>
        /// <returns>An IEnumerable object that represents a copy of the given Iterator object.</returns>
        /// <remarks>The AsEnumerable method enumerates a copy of the Iterator. The position of the enumerator is not changed in the Iterator object.</remarks>
        /// <example>
        /// <code>
        /// <![CDATA[
        ///     var iterator = new ListIterator<int>(new List<int>() { 1, 2, 3 });
        ///     iterator.AsEnumerable(); // Returns { 1, 2, 3 }
        /// ]]>
        /// </code>
        /// </example>
        /// <seealso cref="IEnumerable{T}"/>
        public static IEnumerable<T> AsEnumerable<T>(this Iterator<T> iterator)
        {
            using (var iterator_copy = iterator.Copy())
            {
                if (iterator_copy.IsOnHead && !((System.Collections.IEnumerator)iterator_copy).MoveNext()) yield break;

                do
                {
                    yield return iterator_copy.Current;
                }
                while (((System.Collections.IEnumerator)iterator_copy).MoveNext());
            }
        }

        /// <summary>
        /// Enumerates the given Iterator object without making a copy.
        /// </summary>
        /// <typeparam name="T">The type of the items in the given Iterator object.</typeparam>
        /// <param name="iterator">The Iterator object to enumerate.</param>
        /// <returns>An IEnumerable object that represents the given Iterator object.</returns>
        /// <remarks>
        /// This method avoids the copying when the <see cref="Iterator{T}"/> instance becomes disposed.
        /// Use it only in cases when the <see cref="Iterator{T}"/> instance is known to be disposed
        /// after taking the result.
        /// </remarks>
        public static IEnumerable<T> AsEnumerableNoCopy<T>(this Iterator<T> iterator)
        {
            if (iterator.IsOnHead && !((System.Collections.IEnumerator)iterator).MoveNext()) yield break;

            do
            {
                yield return iterator.Current;
            }
            while (((System.Collections.IEnumerator)iterator).MoveNext());
        }

        /// <summary>
        /// Enumerates the given Iterator object backwards.
        /// </summary>
        /// <typeparam name="T">The type of the items in the given Iterator object.</typeparam>
        /// <param name="iterator">The Iterator object to enumerate.</param>
        /// <returns>An IEnumerable object that represents a copy of the given Iterator object.</returns>
        /// <remarks>The AsEnumerableBackwards method enumerates a copy of the Iterator backwards, only one time (enumeration calls the MovePrev method). 
        /// The position of the enumerator is not changed in the Iterator object.</remarks>
        /// <example>
        /// <code>
        /// <![CDATA[
        ///     var iterator = new ListIterator<int>(new List<int>() { 1, 2, 3 });
        ///     iterator.AsEnumerableBackwards(); // Returns { 3, 2, 1 }
        /// ]]>
        /// </code>
        /// </example>
        public static IEnumerable<T> AsEnumerableBackwards<T>(this Iterator<T> iterator)
        {
            using (var iterator_copy = iterator.Copy())
            {
                if (iterator_copy.IsOnHead) yield break;

                do
                {
                    yield return iterator_copy.Current;
                }
                while (iterator_copy.MovePrev());
            }
        }

        public static IEnumerable<Iterator<T>> AsEnumerableIt<T>(this Iterator<T> iterator)
        {
            if (iterator.IsOnHead && !((System.Collections.IEnumerator)iterator).MoveNext()) yield break;

            do
            {
                yield return iterator.Copy();
            }
            while (((System.Collections.IEnumerator)iterator).MoveNext());
        }

        /// <summary>
        /// Returns the current element of the <see cref="Iterator{FieldReader}"/> instance or <see langword="null"/> if the iterator instance is <see langword="null"/> or the iterator is on head.
        /// </summary>
        /// <param name="iterator">The <see cref="Iterator{FieldReader}"/> instance.</param>
        /// <returns>The current iterator element or <see langword="null"/>.</returns>
        public static FieldReader TryGetCurrent(this Iterator<FieldReader> iterator)
        {
            if (iterator == null || iterator.IsOnHead && !iterator.MoveNext())
                return null;
            else
                return iterator.Current;
        }

        /// <summary>
        /// Moves to the next element and returns current element of the <see cref="Iterator{FieldReader}"/> instance or <see langword="null"/> if the iterator instance is <see langword="null"/> or the iterator is on head.
        /// </summary>
        /// <param name="iterator">The <see cref="Iterator{FieldReader}"/> instance.</param>
        /// <returns>The current iterator element or <see langword="null"/>.</returns>
        public static FieldReader TryGetNext(this Iterator<FieldReader> iterator)
        {
            if (iterator == null || !iterator.MoveNext())
                return null;
            else
                return iterator.Current;
        }

        /// <summary>
        /// Moves to the previous element and returns current element of the <see cref="Iterator{FieldReader}"/> instance or <see langword="null"/> if the iterator instance is <see langword="null"/> or the iterator is on head.
        /// </summary>
        /// <param name="iterator">The <see cref="Iterator{FieldReader}"/> instance.</param>
        /// <returns>The current iterator element or <see langword="null"/>.</returns>
        public static FieldReader TryGetPrev(this Iterator<FieldReader> iterator)
        {
            if (iterator == null || !iterator.MovePrev())
                return null;
            else
                return iterator.Current;
        }

        /// <summary>
        /// Returns an enumerator that enumerates the <paramref name="iterator"/> backwards.
        /// </summary>
        /// <param name="iterator">The iterator.</param>
        /// <returns>An enumerator that enumerates the <paramref name="iterator"/> backwards.</returns>
        public static IEnumerator<T> AsEnumeratorBackwards<T>(this Iterator<T> iterator)
        {
            return AsEnumerableBackwards(iterator).GetEnumerator();
        }

        /// <summary>
        /// Returns the value of the given public field.
        /// </summary>
        /// <typeparam name="T">The type of the field.</typeparam>
        /// <param name="reader"><see cref="FieldReader"/> instance.</param>
        /// <param name="field">The <see cref="Ellevo.Data.Field{t}"/> instance.</param>
        /// <returns>The value of the <paramref name="field"/>.
        /// </returns>
        public static T Get<T>(this FieldReader reader, Field<T> field)
        {
            return ((FieldValueReader)reader).Get<T>(field);
        }

        /// <summary>
        /// Returns the value of the given private field.
        /// </summary>
        /// <param name="reader"><see cref="FieldReader"/> instance.</param>
        /// <param name="field">The <see cref="Ellevo.Data.Field"/> instance.</param>
        /// <returns>The value of the <paramref name="field"/>.
        /// </returns>
        public static object GetSlow(this FieldReader reader, Field field)
        {
            return reader.GetSlow(field);
        }

        /// <summary>
        /// Gets the field by name.
        /// </summary>
        /// <param name="timeSeries">The time series.</param>
        /// <param name="name">The name.</param>
        public static Field GetFieldByName(this TimeSeries timeSeries, string name)
        {
            if (timeSeries == null) return null;

            return timeSeries.AvailableFields.FirstOrDefault(f => f.Name == name);
        }

        /// <summary>
        /// Formats the numerical value provided by applying given format and optional override format if provided.
        /// </summary>
        /// <param name="format">The <see cref="IPriceFormattable"/> instance to use when formatting the value.</param>
        /// <param name="price">The number to format.</param>
        /// <param name="formatType">The type of price format requested.</param>
        /// <param name="overrideFormat">The optional net format string to be used instead of the ones defined when formatting the number.</param>
        /// <param name="separateThousands">Should the thousand separator be applied to formatted number.</param>
        /// <returns>The formatted price string in to string form.</returns>
        public static string FormatEx(this IPriceFormattable format, double? price, PriceFormatType formatType = PriceFormatType.Default,
            string overrideFormat = null, bool separateThousands = false)
        {
            if (price == null)
                return null;
            if (format == null)
                return (string.IsNullOrEmpty (overrideFormat)) ? price.Value.ToString () : price.Value.ToString (overrideFormat);
            return format.Format (price.GetValueOrDefault (), formatType, overrideFormat, separateThousands);
        }

        /// <summary>
        /// Formats the value of the given <paramref name="field"/> using <paramref name="format"/> and optional override format if provided.
        /// </summary>
        /// <param name="reader">The <see cref="FieldReader"/> instance to get price from.</param>
        /// <param name="field">The <see cref="Field{T}"/> instance.</param>
        /// <param name="format">The <see cref="IPriceFormattable"/> instance, that is used to format the numeric values.</param>
        /// <param name="priceFormatType">The type of the price format that is to be used when formatting the numeric values.</param>
        /// <param name="overrideFormat">The optional net format string to be used instead of the ones defined when formatting the number.</param>
        /// <param name="separateThousands">Should the thousand separator be applied to formatted number.</param>
        /// <returns>The string representation of the value of the <paramref name="field"/> in the current iterator position of the <see cref="FieldReader"/> instance using the provided formatting options.</returns>
        /// <exception cref="ArgumentNullException">The exception that is thrown when <paramref name="field"/> is <see langword="null"/>.</exception>
        public static string Format(this FieldReader reader, Field field, PriceFormat format, PriceFormatType priceFormatType,
            string overrideFormat = null, bool separateThousands = false)
        {
            switch (field ?? throw new ArgumentNullException(nameof(field)))
            {
                case Field<double?> priceField:
                    return format.FormatEx(((FieldValueReader)reader).Get(priceField), priceFormatType, overrideFormat, separateThousands);
                case Field<int?> intField:
                    return ((FieldValueReader)reader).Get(intField)?.ToString(separateThousands ? "N0" : "0");
                case Field<uint?> uintField:
                    return ((FieldValueReader)reader).Get(uintField)?.ToString(separateThousands ? "N0" : "0");
                case Field<long?> longField:
                    return ((FieldValueReader)reader).Get(longField)?.ToString(separateThousands ? "N0" : "0");
                case Field<string> stringField:
                    return ((FieldValueReader)reader).Get(stringField);
                default:
                    return reader.GetSlow(field)?.ToString() ?? string.Empty;
            }
        }

        public static Iterator<FieldReader> FromEx(this TimeSeries timeSeries, DateTime from)
        {
            var itBase = timeSeries?.From(from) ?? null;
            if (itBase == null) itBase = EmptyIterator<FieldReader>.Instance;
            return itBase;
        }

        /// <summary>
        /// Gets an iterable enumeration of contract names.
        /// </summary>
        /// <param name="quoteChain">The quote chain. </param>
        /// <returns>An iterable enumeration of contract description strings for each active contract in the chain, ordered as they appear on the screen.</returns>
        /// <exception cref="System.ArgumentNullException">The exception that is thrown when the <paramref name="quoteChain"/> instance is <see langword="null"/>.</exception>
        public static IEnumerable<string> GetContractNames(this QuoteChain quoteChain)
        {
            QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfNull(quoteChain, nameof (quoteChain));
            return GetContractNamesImpl (quoteChain);
        }

        private static IEnumerable<string> GetContractNamesImpl(QuoteChain quoteChain)
        {
            for (var i = 0; i < quoteChain.NumberOfMonths; i++)
                yield return quoteChain.GetContractName (i);
        }
    }
}
