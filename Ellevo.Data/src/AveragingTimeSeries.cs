/*
 * Wraps a source time series and exposes one output field whose value at each point is the average
 * of chosen valuation fields of the source. Input readers are resolved when the series is built
 * and again whenever the source's fields change. The order of preference is: requested fields the
 * source offers, then a Min/Max pair, then a MidPoint field, then the default valuation field,
 * then every valuation reader. An averaging delegate sized to the input count is built lazily and
 * cached until the inputs change. Iterators wrap the source iterator and run that delegate on the
 * current source row each time the average field is read.
 */
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Ellevo.Data
{
    /// <summary>
    /// A <see cref="TimeSeries"/> designed to display averages of source fields.
    /// Its output is an iterator but it is not a proper list (i.e. interface <see cref="IList{T}"/>).
    /// </summary>
    [DebuggerDisplay("{ToString()}")]
    public class AveragingTimeSeries : TimeSeriesWrapperBase
    {
        /// <summary>
        /// Picks the strict delegate variants for two or more inputs; a single input gives the same
        /// result either way.
        /// </summary>
        private readonly bool _strict;
        /// <summary>
        /// Kept as requested so that every later re-resolution, after source field changes, starts
        /// again from the caller's original choice.
        /// </summary>
        private readonly Field[] _originalInputFields;
        /// <summary>
        /// Resolved readers; set by the constructor and replaced only when a new resolution differs
        /// from it.
        /// </summary>
        private ValuationFieldReader[] _inputFields;
        /// <summary>
        /// Cached averaging delegate; null means it must be rebuilt from _inputFields before the
        /// next iterator is created.
        /// </summary>
        private Func<FieldReader, double?> _readerTransform;
        /// <summary>
        /// Single static output field shared by all instances; iterators match requested fields
        /// against this instance.
        /// </summary>
        public static Field<double?> AverageField { get; } = new CustomField<double?>("Avg", FieldDataType.Valuation, "Average of shown price fields", FieldRole.None, null, "Average");

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="underlyingTimeSeries"></param>
        /// <param name="inputFields">A collection of fields to use in the averaging calculation.
        /// If empty, the constructor will attempt to determine the "best" set of fields to use automatically.
        /// </param>
        /// <param name="strict">If true, the averaging algorithm will return (null) if any field value is not available
        /// when averaging the available values.</param>
        public AveragingTimeSeries(TimeSeries underlyingTimeSeries, IEnumerable<Field> inputFields, bool strict) : base(underlyingTimeSeries)
        {
            // Materialised once so the caller's sequence is not enumerated again; a null argument
            // throws here.
            var inputFieldsArray = inputFields?.ToArray() ?? throw new ArgumentNullException(nameof(inputFields));
            _originalInputFields = inputFieldsArray;
            _strict = strict;
            // Reads _originalInputFields, so it must run after that field is assigned.
            UpdateInputFields();
        }

        /// <summary>
        /// Reports the resolved readers' fields, which can differ from the fields passed to the
        /// constructor.
        /// </summary>
        public IEnumerable<Field> InputFields => _inputFields.Select(reader => reader.Field);

        public override Field DefaultField => AverageField;

        private static readonly Field<double?>[] __outputFields = new[] { AverageField };
        /// <summary>
        /// The average is the only field this series offers, whatever the source provides.
        /// </summary>
        public override IEnumerable<Field> AvailableFields => __outputFields;

        private Func<FieldReader, double?> EnsureReaderTransform()
        {
            // Rebuilt only after UpdateInputFields has cleared the cache because the inputs
            // changed.
            if (_readerTransform == null)
            {
                _readerTransform = MakeAveragingDelegate(_inputFields ?? EmptyArray<ValuationFieldReader>.Instance, _strict);
            }
            return _readerTransform;
        }

        /// <summary>
        /// Each iterator captures the delegate current at its creation, so later input changes do
        /// not affect iterators already handed out.
        /// </summary>
        public override Iterator<FieldReader> From(DateTime dateTime) => 
            new AveragingTimeSeriesIterator(Real.From(dateTime), EnsureReaderTransform(), AverageField);

        public override Iterator<FieldReader> GetIterator() => 
            new AveragingTimeSeriesIterator(Real.GetIterator(), EnsureReaderTransform(), AverageField);

        /// <summary>
        /// Returns a closure specialised for zero to four inputs, with the readers captured in
        /// locals; five or more inputs use the array-based loops.
        /// </summary>
        private static Func<FieldReader, double?> MakeAveragingDelegate(IEnumerable<ValuationFieldReader> inputFields, bool strict)
        {
            if (inputFields == null)
                throw new ArgumentNullException(nameof(inputFields));
            var inputs = inputFields.ToArray();
            // With no inputs every point averages to null.
            if (inputs.Length == 0)
                return _ => (double?)null;
            if (inputs.Length == 1)
            {
                var inputFieldCapture = inputs[0];
                // Strictness is irrelevant here, since one value is either present or absent.
                return fieldReader => AvgSingle(fieldReader, inputFieldCapture);
            }
            if (inputs.Length == 2)
            {
                var inputField1Capture = inputs[0];
                var inputField2Capture = inputs[1];
                return !strict
                    ? new Func<FieldReader, double?>(fieldReader => 
                        AvgTwo(fieldReader, inputField1Capture, inputField2Capture))
                    : (fieldReader => 
                        AvgTwoStrict(fieldReader, inputField1Capture, inputField2Capture));
            }
            if (inputs.Length == 3)
            {
                var inputField1Capture = inputs[0];
                var inputField2Capture = inputs[1];
                var inputField3Capture = inputs[2];
                return !strict
                    ? new Func<FieldReader, double?>(fieldReader =>
                        AvgThree(fieldReader, inputField1Capture, inputField2Capture, inputField3Capture))
                    : (fieldReader =>
                        AvgThreeStrict(fieldReader, inputField1Capture, inputField2Capture, inputField3Capture));
            }
            if (inputs.Length == 4)
            {
                var inputField1Capture = inputs[0];
                var inputField2Capture = inputs[1];
                var inputField3Capture = inputs[2];
                var inputField4Capture = inputs[3];
                return !strict
                    ? new Func<FieldReader, double?>(fieldReader =>
                        AvgFour(fieldReader, inputField1Capture, inputField2Capture, inputField3Capture, inputField4Capture))
                    : (fieldReader =>
                        AvgFourStrict(fieldReader, inputField1Capture, inputField2Capture, inputField3Capture, inputField4Capture));
            }
            // The whole inputs array is captured and shared by every call of the returned
            // delegate.
            return !strict
                ? new Func<FieldReader, double?>(fieldReader => AvgMultiple(fieldReader, inputs))
                : (fieldReader => AvgMultipleStrict(fieldReader, inputs));
        }

        private static double? AvgSingle(FieldReader reader, ValuationFieldReader inputField)
        {
            return inputField.Get(reader);
        }

        private static double? AvgTwo(FieldReader reader, ValuationFieldReader inputField1, ValuationFieldReader inputField2)
        {
            var price1 = inputField1.Get(reader);
            var price2 = inputField2.Get(reader);
            // Missing values are skipped: 10 and null give 10, and 10 and 20 give (10 + 20) / 2 =
            // 15.
            if (price1.HasValue)
            {
                if (price2.HasValue)
                    return (price1.Value + price2.Value) / 2;
                return price1;
            }
            return price2;
        }

        private static double? AvgTwoStrict(FieldReader reader, ValuationFieldReader inputField1, ValuationFieldReader inputField2)
        {
            var price1 = inputField1.Get(reader);
            // The second field is read only when the first one has a value.
            if (!price1.HasValue)
                return null;
            var price2 = inputField2.Get(reader);
            if (!price2.HasValue)
                return null;
            return (price1.Value + price2.Value) / 2;
        }

        private static double? AvgThree(FieldReader reader, ValuationFieldReader inputField1,
            ValuationFieldReader inputField2, ValuationFieldReader inputField3)
        {
            var count = 0;
            // count starts at zero and IncrementalAverage raises it once for each present value,
            // so missing fields do not dilute the mean.
            var price = IncrementalAverage(null, inputField1.Get(reader), ref count);
            price = IncrementalAverage(price, inputField2.Get(reader), ref count);
            return IncrementalAverage(price, inputField3.Get(reader), ref count);
        }

        private static double? AvgThreeStrict(FieldReader reader, ValuationFieldReader inputField1,
            ValuationFieldReader inputField2, ValuationFieldReader inputField3)
        {
            double? price = null;
            double? currentPrice;
            // The counts 0, 1 and 2 equal the number of values already averaged, which holds
            // because any missing value returns early.
            price = currentPrice = IncrementalAverageStrict(price, inputField1.Get(reader), 0);
            if (!currentPrice.HasValue)
                return null;
            price = currentPrice = IncrementalAverageStrict(price, inputField2.Get(reader), 1);
            if (!currentPrice.HasValue)
                return null;
            // price is known to be non-null at this point, so its Value is passed on.
            return IncrementalAverageStrict(price.Value, inputField3.Get(reader), 2);
        }

        private static double? AvgFour(FieldReader reader, 
            ValuationFieldReader inputField1, ValuationFieldReader inputField2, ValuationFieldReader inputField3, ValuationFieldReader inputField4)
        {
            var count = 0;
            var price = IncrementalAverage(null, inputField1.Get(reader), ref count);
            price = IncrementalAverage(price, inputField2.Get(reader), ref count);
            price = IncrementalAverage(price, inputField3.Get(reader), ref count);
            return IncrementalAverage(price, inputField4.Get(reader), ref count);
        }

        private static double? AvgFourStrict(FieldReader reader,
            ValuationFieldReader inputField1, ValuationFieldReader inputField2, ValuationFieldReader inputField3, ValuationFieldReader inputField4)
        {
            double? price = null;
            double? currentPrice;
            price = currentPrice = IncrementalAverageStrict(price, inputField1.Get(reader), 0);
            if (!currentPrice.HasValue)
                return null;
            price = currentPrice = IncrementalAverageStrict(price, inputField2.Get(reader), 1);
            if (!currentPrice.HasValue)
                return null;
            price = currentPrice = IncrementalAverageStrict(price, inputField3.Get(reader), 2);
            if (!currentPrice.HasValue)
                return null;
            // Fourth step with count 3, following the same early-return pattern as the three-field
            // version.
            return IncrementalAverageStrict(price.Value, inputField4.Get(reader), 3);
        }

        private static double? AvgMultiple(FieldReader reader, ValuationFieldReader[] inputFields)
        {
            var count = 0;
            double? price = null;
            // Same running mean as AvgThree and AvgFour, generalised over any number of readers.
            for (var i = 0; i < inputFields.Length; i++)
                price = IncrementalAverage(price, inputFields[i].Get(reader), ref count);
            return price;
        }

        private static double? AvgMultipleStrict(FieldReader reader, ValuationFieldReader[] inputFields)
        {
            double? price = null;
            double? currentPrice;
            for (var i = 0; i < inputFields.Length; i++)
            {
                // i equals the number of values already in the average, because an earlier missing
                // value would already have returned null.
                price = currentPrice = IncrementalAverageStrict(price, inputFields[i].Get(reader), i);
                if (!currentPrice.HasValue)
                    return null;
            }
            return price;
        }

        /// <summary>
        /// Running mean avg + (x - avg) / n, where n is the number of present values so far. For
        /// 10, null, 20, 60: the result is 10 (count 1), then unchanged, then 10 + 10/2 = 15 (count
        /// 2), then 15 + 45/3 = 30 (count 3).
        /// </summary>
        protected internal static double? IncrementalAverage(double? average, double? newValue, ref int count)
        {
            if (!newValue.HasValue)
                return average;
            if (average.HasValue)
                return average.Value + (newValue.Value - average.Value) / ++count;
            ++count;
            return newValue;
        }

        /// <summary>
        /// count is the number of values already averaged. A missing value makes the whole result
        /// null, and a null average simply adopts the new value.
        /// </summary>
        protected internal static double? IncrementalAverageStrict(double? average, double? newValue, int count)
        {
            if (!newValue.HasValue)
                return null;
            if (average.HasValue)
                return average.Value + (newValue.Value - average.Value) / (count + 1);
            return newValue;
        }

        /// <summary>
        /// Picks the readers to average, falling back step by step: requested fields, a Min/Max
        /// pair, a MidPoint field, the default valuation field, then all valuation readers.
        /// </summary>
        private static ValuationFieldReader[] GetInputFields(TimeSeries source, Field[] inputFields)
        {
            var availableFields = GetAllValuationReaders(source?.AvailableFields);
            var sourceReaders = availableFields.ToArray() ?? EmptyArray<ValuationFieldReader>.Instance;
            if (sourceReaders.Length != 0)
            {
                // Requested fields the source lacks are dropped; if none match, selection falls
                // through to the automatic rules.
                if (inputFields.IsNonEmpty())
                {
                    var overriddenFields = SelectFields(inputFields, sourceReaders).ToArray();
                    if (overriddenFields.Length != 0)
                        return overriddenFields;
                }
                // Returns as soon as both a Min and a Max reader have been seen, always ordered
                // Min then Max. A single reader holding both roles yields that reader twice.
                ValuationFieldReader minReader = null, maxReader = null, midPointReader = null;
                foreach (var reader in sourceReaders)
                {
                    if (reader.IsInRole(FieldRole.Min))
                    {
                        minReader = reader;
                        if (maxReader != null)
                            return new[] { minReader, maxReader };
                    }
                    if (reader.IsInRole(FieldRole.Max))
                    {
                        maxReader = reader;
                        if (minReader != null)
                            return new[] { minReader, maxReader };
                    }
                    // The last MidPoint reader seen wins; it is used only when no Min/Max pair was
                    // found.
                    if (reader.IsInRole(FieldRole.MidPoint))
                        midPointReader = reader;
                }
                if (midPointReader != null)
                    return new[] { midPointReader };
            }
            // The default field is used only if it supplies a reader and its data type is
            // Valuation.
            ValuationFieldReader defaultReader = source?.DefaultField?.TryGetValuationReaderHelper();
            if (defaultReader != null && defaultReader.Field.DataType == FieldDataType.Valuation)
                return new[] { defaultReader };
            // Last resort is every valuation reader; an empty array here makes the delegate always
            // return null.
            return sourceReaders;
        }

        /// <summary>
        /// Lazily yields a reader for each field that supplies one; a null field list yields
        /// nothing.
        /// </summary>
        internal static IEnumerable<ValuationFieldReader> GetAllValuationReaders(IEnumerable<Field> sourceFields)
        {
            if (sourceFields == null)
                yield break;
            foreach (var sourceField in sourceFields)
            {
                var reader = sourceField.TryGetValuationReaderHelper();
                if (reader != null)
                    yield return reader;
            }
        }

        /// <summary>
        /// Output follows the order of inputFields, and a field requested twice appears twice, so
        /// it weighs double in the average.
        /// </summary>
        internal static IEnumerable<ValuationFieldReader> SelectFields(Field[] inputFields,
            ValuationFieldReader[] sourceReaders)
        {
            foreach (var outputField in inputFields)
            {
                for (var index = 0; index < sourceReaders.Length; index++)
                {
                    var sourceField = sourceReaders[index].Field;
                    // check if fields are 'equal'
                    if (outputField != sourceField)
                        continue;
                    yield return sourceReaders[index];
                }
            }
        }

        public override string ToString()
        {
            // The label reflects the wrapper's lifecycle state and names the wrapped series'
            // runtime type.
            return IsAlive ? $"AveragingTimeSeries({Real.GetType().Name})" :
                IsDisposing ? $"DISPOSING(AveragingTimeSeries({Real.GetType().Name}))" :
                $"DISPOSED(AveragingTimeSeries({Real.GetType().Name}))";
        }

        private void UpdateInputFields()
        {
            var inputFields = GetInputFields(Real, _originalInputFields);
            // An unchanged selection keeps the cached delegate, so the averaging closure is not
            // rebuilt.
            if (_inputFields != null && inputFields.SequenceEqual(_inputFields))
                return;
            _inputFields = inputFields;
            // Clearing the cache makes the next iterator build a delegate for the new inputs.
            _readerTransform = null;
        }

        protected override void OnSourceFieldsChanged(FieldsChangedEventArgs e)
        {
            // Inputs are re-resolved first, then the base handling runs.
            UpdateInputFields();
            base.OnSourceFieldsChanged(e);
        }

        [DebuggerDisplay("AveragingTimeSeriesIterator: {ToString()}")]
        private sealed class AveragingTimeSeriesIterator : Iterator<FieldReader>, FieldReader
        {
            private readonly Iterator<FieldReader> _real;
            private readonly Field _field;
            /// <summary>
            /// Stored untyped so that Get&lt;T&gt; can cast it to Func&lt;FieldReader, T&gt; once T
            /// has been checked to be double?.
            /// </summary>
            private readonly Delegate _readerTransformDelegate;

            private AveragingTimeSeriesIterator(Iterator<FieldReader> real, Delegate readerTransformDelegate, Field outputField)
            {
                _real = real;
                _field = outputField;
                _readerTransformDelegate = readerTransformDelegate;
            }

            public AveragingTimeSeriesIterator(Iterator<FieldReader> real, Func<FieldReader, double?> readerTransform, Field outputField) : 
                this(real, (Delegate)readerTransform, outputField)
            {
            }

            public bool IsOnHead => _real.IsOnHead;

            public FieldReader Current
            {
                get
                {
                    // The source's Current is read and discarded so that whatever the source
                    // iterator does on access also happens here.
                    _ = _real.Current;
                    // Returns itself, so values are computed from whatever row the source is on
                    // when they are read, not when Current was taken.
                    return this;
                }
            }
            object System.Collections.IEnumerator.Current => Current;

            public bool MoveNext() => _real.MoveNext();

            public bool MovePrev() => _real.MovePrev();

            /// <summary>
            /// The copy gets an independent source iterator but shares the same averaging delegate
            /// and output field.
            /// </summary>
            public Iterator<FieldReader> Copy() => 
                new AveragingTimeSeriesIterator(_real.Copy(), _readerTransformDelegate, _field);

            public void Reset() => _real.Reset();
            DateTime TimeReader.Time => _real.Current.Time;
            /// <summary>
            /// Only the average field as double? is served; the value is recomputed from the source
            /// row on every call.
            /// </summary>
            T FieldValueReader.Get<T>(Field<T> field)
            {
                // ReSharper disable once PossibleUnintendedReferenceComparison
                return (Field)field == _field && typeof(T) == typeof(double?) ?
                    ((Func<FieldReader, T>)(object)_readerTransformDelegate)(_real.Current) :
                    throw new ArgumentException($"Unknown field: {field}");
            }

            /// <summary>
            /// Untyped path: the same computation, with the result boxed.
            /// </summary>
            object FieldValueReader.GetSlow(Field field)
            {
                return field == _field ?
                    ((Func<FieldReader, double?>)_readerTransformDelegate)(_real.Current) :
                    throw new ArgumentException($"Unknown field: {field}");
            }

            /// <summary>
            /// Disposing forwards to the wrapped source iterator.
            /// </summary>
            public void Dispose() => _real.Dispose();
            public override string ToString() => _real.ToString();
        }
    }
}
