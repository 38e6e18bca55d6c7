/*
 * Gathers value ranges from a time series: the min and max over valuation fields, the min and max
 * over quantity fields, the longest value of any string field, and the newest value of
 * nullable-date fields. GetAggregators sorts the series' fields by kind into lists and creates a
 * FieldAggregator for each valuation or quantity field. UpdateAggregagors then walks an iterator
 * once, feeding every row to all of them. Calculate scans a whole stable series. UpdateExisting
 * scans only from a given time and merges the results into a new instance with this one's values,
 * leaving this one unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public class MinAndMaxValues : IEquatable<MinAndMaxValues>
    {
        public double? MinPrice { get; private set; }

        public double? MaxPrice { get; private set; }

        public long? MinQuantity { get; private set; }

        public long? MaxQuantity { get; private set; }

        public string LongestString { get; private set; }

        public DateTime NewestDate { get; private set; }

        /// <summary>
        /// Equals ignores NewestDate, so an instance whose only non-default value is a date still
        /// counts as empty.
        /// </summary>
        public bool IsEmpty => Equals(Empty);

        /// <summary>
        /// LongestString starts as an empty string rather than null, so UpdateExisting can read its
        /// Length without a null check.
        /// </summary>
        public static readonly MinAndMaxValues Empty = new MinAndMaxValues { LongestString = string.Empty };

        public MinAndMaxValues UpdateExisting(TimeSeries series, DateTime from)
        {
            // Only rows from 'from' onward are scanned; earlier rows are represented by this
            // instance's own values.
            GetAggregators(series, out var priceAggregators, out var quantityAggregators, out var stringFields, out var newestDate, out var longestString, out var dateFields);

            using (var iterator = series.From(from))
                (longestString, newestDate) = UpdateAggregagors(priceAggregators, quantityAggregators, stringFields, longestString, dateFields, newestDate, iterator);

            // On equal lengths the existing string is kept, so a row of the same length never
            // replaces it.
            var result = new MinAndMaxValues
            {
                LongestString = LongestString.Length >= longestString.Length ? LongestString : longestString,
                NewestDate = NewestDate >= newestDate ? NewestDate : newestDate
            };

            if (priceAggregators.Count > 0)
            {
                // Enumerable.Min over nullable values skips nulls and yields null when every
                // aggregator is null, and then the existing value is kept. A null MinPrice makes
                // the lifted <= false, so the new value wins. Existing 5 with new 3 gives 3, and
                // existing 5 with new 8 keeps 5.
                var minPrice = priceAggregators.Min(p => p.Min);
                result.MinPrice = minPrice == null || MinPrice <= minPrice ? MinPrice : minPrice;
                var maxPrice = priceAggregators.Max(p => p.Max);
                result.MaxPrice = maxPrice == null || MaxPrice >= maxPrice ? MaxPrice : maxPrice;
            }

            if (quantityAggregators.Count > 0)
            {
                var minQuantity = quantityAggregators.Min(q => q.Min);
                // Same merge as for prices: with an existing 10 and a new minimum of 12, 10 is
                // kept, while a MaxQuantity of 10 and a new maximum of 12 gives 12.
                result.MinQuantity = minQuantity == null || MinQuantity <= minQuantity ? MinQuantity : minQuantity;
                var maxQuantity = quantityAggregators.Max(q => q.Max);
                result.MaxQuantity = maxQuantity == null || MaxQuantity >= maxQuantity ? MaxQuantity : maxQuantity;
            }

            return result;
        }

        public static MinAndMaxValues Calculate(TimeSeries timeSeries)
        {
            // A null or unstable series returns the shared Empty instance without being scanned.
            if (timeSeries == null || !timeSeries.IsStable())
                return Empty;

            GetAggregators(timeSeries, out var priceAggregators, out var quantityAggregators, out var stringFields, out var newestDate, out var longestString, out var dateFields);

            using (var iterator = timeSeries.GetIterator())
                (longestString, newestDate) = UpdateAggregagors(priceAggregators, quantityAggregators, stringFields, longestString, dateFields, newestDate, iterator);

            // Min and max values stay null when the series has no field of that kind, or when
            // every value read was null.
            var result = new MinAndMaxValues { LongestString = longestString, NewestDate = newestDate };

            if (priceAggregators.Count > 0)
            {
                result.MinPrice = priceAggregators.Min(p => p.Min);
                result.MaxPrice = priceAggregators.Max(p => p.Max);
            }

            if (quantityAggregators.Count > 0)
            {
                result.MinQuantity = quantityAggregators.Min(q => q.Min);
                result.MaxQuantity = quantityAggregators.Max(q => q.Max);
            }
            
            return result;
        }

        /// <summary>
        /// A single pass over the iterator updates every aggregator and the running longest string
        /// and newest date. Those two are passed in and returned as a tuple because they are
        /// value-like locals of the caller.
        /// </summary>
        private static (string LongestString, DateTime NewestDate) UpdateAggregagors(List<IValueAggregator<double>> priceAggregators, List<IValueAggregator<long>> quantityAggregators, List<Field<string>> stringFields, string longestString, List<Field<DateTime?>> dateFields, DateTime newestDate, Iterator<FieldReader> iterator)
        {
            foreach (var reader in iterator.AsEnumerable())
            {
                foreach (var priceAggregator in priceAggregators)
                    priceAggregator.Update(reader);

                foreach (var quantityAggregator in quantityAggregators)
                    quantityAggregator.Update(reader);

                foreach (var field in stringFields)
                {
                    var value = reader.Get(field);
                    // A null value gives a null Length, so the comparison is false and the value
                    // is skipped. The strict > keeps the first of equally long strings.
                    if (value?.Length > longestString.Length)
                        longestString = value;
                }

                foreach (var field in dateFields)
                {
                    var value = reader.Get(field);
                    // Null dates are skipped. Starting from MinValue, values 3, null and 9 (as
                    // ticks) end at 9.
                    if (value != null && newestDate < value.Value)
                        newestDate = value.Value;
                }
            }
            return (longestString, newestDate);
        }

        /// <summary>
        /// Checks run in order, so a field with Valuation or Quantity data type is aggregated
        /// numerically whatever its generic type. A field matching none of the four kinds is
        /// ignored. Creating an aggregator throws NotSupported when a valuation or quantity field
        /// provides no matching reader.
        /// </summary>
        private static void GetAggregators(TimeSeries timeSeries, out List<IValueAggregator<double>> priceAggregators, out List<IValueAggregator<long>> quantityAggregators, out List<Field<string>> stringFields, out DateTime newestDate, out string longestString, out List<Field<DateTime?>> dateFields)
        {
            var fileds = timeSeries.AvailableFields;
            priceAggregators = new List<IValueAggregator<double>>();
            quantityAggregators = new List<IValueAggregator<long>>();
            stringFields = new List<Field<string>>();
            longestString = string.Empty;
            newestDate = DateTime.MinValue;
            dateFields = new List<Field<DateTime?>>();
            foreach (var field in fileds)
            {
                if (field.DataType == FieldDataType.Valuation)
                    priceAggregators.Add(GetValuationAggregator(field));
                else if (field.DataType == FieldDataType.Quantity)
                    quantityAggregators.Add(GetQuantityAggregator(field));
                else if (field is Field<string> stringField)
                    stringFields.Add(stringField);
                else if (field is Field<DateTime?> dateField)
                    dateFields.Add(dateField);
            }
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MinAndMaxValues);
        }

        /// <summary>
        /// NewestDate is left out of the comparison, and GetHashCode leaves it out too, so the two
        /// stay consistent. Prices are compared through EpsilonCompare rather than exact equality.
        /// </summary>
        public bool Equals(MinAndMaxValues other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other == null)
                return false;
            return
                EpsilonCompare.Equals(MinPrice, other.MinPrice) &&
                EpsilonCompare.Equals(MaxPrice, other.MaxPrice) &&
                MinQuantity == other.MinQuantity &&
                MaxQuantity == other.MaxQuantity &&
                LongestString == other.LongestString;
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(MinPrice, MaxPrice, MinQuantity, MaxQuantity, LongestString);
        }

        private static IValueAggregator<double> GetValuationAggregator(Field field)
        {
            var reader = field.TryGetValuationReaderHelper();
            if (reader != null)
                return new FieldAggregator<double>(reader);
            ExceptionHelpers.ThrowNotSupported($"Unsupported field type for aggregation as a floating-point value: {field?.GetType().ToString() ?? "<null>"}");
            return null;
        }
        private static IValueAggregator<long> GetQuantityAggregator(Field field)
        {
            var reader = field.TryGetQuantityReaderHelper();
            if (reader != null)
                return new FieldAggregator<long>(reader);
            ExceptionHelpers.ThrowNotSupported($"Unsupported field type for aggregation as an integer value: {field?.GetType().ToString() ?? "<null>"}");
            return null;
        }

        private interface IValueAggregator<T> where T : struct
        {
            void Update(FieldReader reader);
            T? Min { get; }
            T? Max { get; }
        }

        /// <summary>
        /// Keeps a running minimum and maximum using Comparer&lt;T&gt;.Default. Both stay null
        /// until the first non-null value. Feeding 4, null, 2 and 7 ends with Min 2 and Max 7.
        /// </summary>
        private sealed class FieldAggregator<T> : IValueAggregator<T> where T : struct
        {
            private readonly FieldReaderHelper<T?> _fieldValueReader;
            private static readonly Comparer<T> __comparer = Comparer<T>.Default;

            public FieldAggregator(FieldReaderHelper<T?> fieldValueReader)
            {
                ExceptionHelpers.ThrowIfNull(fieldValueReader, nameof(fieldValueReader));
                _fieldValueReader = fieldValueReader;
            }

            public T? Min { get; private set; }

            public T? Max { get; private set; }

            public void Update(FieldReader reader)
            {
                var value = _fieldValueReader.Get(reader);
                // Rows where the field has no value leave Min and Max unchanged.
                if (value == null)
                    return;
                if (Min == null || __comparer.Compare(value.Value, Min.Value) < 0)
                    Min = value;
                if (Max == null || __comparer.Compare(value.Value, Max.Value) > 0)
                    Max = value;
            }
        }
    }
}
