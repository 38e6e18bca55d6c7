/*
 * Fills gaps in a per-field column of values for rows that have no data, using one of four
 * strategies: carry the previous value forward, take the next value backward, average the two
 * neighbours, or step linearly toward the next value. Get compiles and caches one factory per
 * field value type, so later calls build a typed Evaluator<T> without reflection. The evaluator
 * writes one value into CustomFieldsStorage at its column index for each Add or Fill call. It also
 * remembers which rows stayed empty, and once a later non-null value arrives it rewrites those
 * rows with the chosen Filler<T>.
 */
using QuadeRex;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Ellevo.Data.TorriRix
{
    public static partial class DataFillingEvaluator
    {
        /// <summary>
        /// Looks up or builds the factory for field.Type and invokes it at once. The concurrent
        /// dictionary lets parallel callers share compiled factories, although GetOrAdd may compile
        /// twice for the same type under a race.
        /// </summary>
        public static Evaluator Get(CustomFieldsStorage storage, Field field, DataFillingFillType fillType, int index)
        {
            return _evaluators.GetOrAdd(field.Type, CompileCreateEvaluator)(storage, field, fillType, index);
        }

        /// <summary>
        /// Builds and compiles (storage, field, fillType, index) =&gt; new
        /// Evaluator&lt;type&gt;(storage, (Field&lt;type&gt;)field, fillType, index). For a field
        /// whose Type is int?, the result constructs an Evaluator&lt;int?&gt;, and the cast throws
        /// InvalidCastException if the field object is not a Field&lt;int?&gt;.
        /// </summary>
        private static Func<CustomFieldsStorage, Field, DataFillingFillType, int, Evaluator> CompileCreateEvaluator(Type type)
        {
            var storage = Expression.Parameter(typeof(CustomFieldsStorage), "storage");
            var field = Expression.Parameter(typeof(Field), "field");
            var fillType = Expression.Parameter(typeof(DataFillingFillType), "fillType");
            var index = Expression.Parameter(typeof(int), "index");

            var evaluatorType = typeof(Evaluator<>).MakeGenericType(type);
            var castedField = Expression.Convert(field, typeof(Field<>).MakeGenericType(type));
            // Evaluator<T> declares a single constructor, so the first one found is the
            // four-argument constructor whose parameter order matches the New call.
            var evaluatorConstructor = evaluatorType.GetConstructors().First();
            var evaluatorConstructorCall = Expression.New(evaluatorConstructor, storage, castedField, fillType, index);

            return Expression.Lambda<Func<CustomFieldsStorage, Field, DataFillingFillType, int, Evaluator>>(
                evaluatorConstructorCall,
                storage,
                field,
                fillType,
                index).Compile();
        }

        /// <summary>
        /// Keyed by the field's value type, so all fields of the same type share one compiled
        /// factory.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<CustomFieldsStorage, Field, DataFillingFillType, int, Evaluator>> _evaluators =
            new ConcurrentDictionary<Type, Func<CustomFieldsStorage, Field, DataFillingFillType, int, Evaluator>>();

        /// <summary>
        /// Per-column state: _previous holds the last non-null value read from storage before a
        /// gap, and _emptyRowsTracker maps a row position to the count passed when that row was
        /// first seen empty.
        /// </summary>
        private class Evaluator<T> : Evaluator
        {
            private readonly CustomFieldsStorage _storage;
            private readonly Field<T> _field;
            private readonly Filler<T> _filler;
            private readonly int _index;
            private Dictionary<int, int> _emptyRowsTracker;
            private T _previous;

            public Evaluator(CustomFieldsStorage storage, Field<T> field, DataFillingFillType fillType, int index)
            {
                _storage = storage;
                _field = field;
                _index = index;
                _emptyRowsTracker = new Dictionary<int, int>();

                // Any fill type not listed, and Average or Interpolate for a T outside the
                // nullable numeric types checked below, leave _filler null, so Fill then stores
                // default(T) for every gap.
                switch (fillType)
                {
                    case DataFillingFillType.FillForward:
                        _filler = new FillForward<T>();
                        break;

                    case DataFillingFillType.FillBackward:
                        _filler = new FillBackward<T>();
                        break;

                    case DataFillingFillType.Average:
                        if (typeof(T) == typeof(double?))
                        {
                            // The cast goes through object because the compiler cannot convert a
                            // concrete Filler<double?> to Filler<T> directly; the typeof check
                            // above guarantees it succeeds.
                            _filler = (Filler<T>)(object)new AverageDouble();
                        }
                        else if (typeof(T) == typeof(long?))
                        {
                            _filler = (Filler<T>)(object)new AverageLong();
                        }
                        else if (typeof(T) == typeof(int?))
                        {
                            _filler = (Filler<T>)(object)new AverageInt();
                        }
                        else if (typeof(T) == typeof(uint?))
                        {
                            _filler = (Filler<T>)(object)new AverageUInt();
                        }
                        else if (typeof(T) == typeof(short?))
                        {
                            _filler = (Filler<T>)(object)new AverageShort();
                        }
                        else if (typeof(T) == typeof(FixedPoint?))
                        {
                            _filler = (Filler<T>)(object)new AverageFixedPoint();
                        }
                        break;

                    case DataFillingFillType.Interpolate:
                        if (typeof(T) == typeof(uint?))
                        {
                            _filler = (Filler<T>)(object)new InterpolateUInt();
                        }
                        else if (typeof(T) == typeof(short?))
                        {
                            _filler = (Filler<T>)(object)new InterpolateShort();
                        }
                        else if (typeof(T) == typeof(FixedPoint?))
                        {
                            _filler = (Filler<T>)(object)new InterpolateFixedPoint();
                        }
                        else if (typeof(T) == typeof(double?))
                        {
                            _filler = (Filler<T>)(object)new InterpolateDouble();
                        }
                        else if (typeof(T) == typeof(long?))
                        {
                            _filler = (Filler<T>)(object)new InterpolateLong();
                        }
                        else if (typeof(T) == typeof(int?))
                        {
                            _filler = (Filler<T>)(object)new InterpolateInt();
                        }
                        break;
                }
            }

            /// <summary>
            /// Stores whatever the reader holds for this field, null included, without any gap
            /// tracking.
            /// </summary>
            public void Add(FieldReader reader)
            {
                _storage.Add(_index, reader.Get(_field));
            }

            /// <summary>
            /// A present value is stored and may complete earlier tracked gaps. A missing value
            /// records row last + 1 as empty, and Fill then stores a filled value for that row.
            /// </summary>
            public void Add(FieldReader reader, int last, int count, int averageLast)
            {
                var previous = reader.Get(_field);

                if (previous != null)
                {
                    int lastToUse = (_filler is Average<T>) ? averageLast : last; // We need to calcluate AverageAfter as long as we don't have a value.

                    var currentValue = previous;
                    _storage.Add(_index, currentValue);
                    // The stored value is passed twice: once as the value for backward filling and
                    // once as the right endpoint for averaging or interpolating earlier gaps.
                    this.TryFillTrackedEmptyRows(last, lastToUse, currentValue, count, currentValue);
                }
                else
                {
                    this.NoteEmptyLine(last + 1, count);
                    this.Fill(reader, last, count, averageLast);
                }
            }

            public void Fill(FieldReader reader, int last, int count, int averageLast)
            {
                int lastToUse = (_filler is Average<T>) ? averageLast : last; // We need to calcluate AverageAfter as long as we don't have a value.

                // previous comes from storage at lastToUse, while next is read from the reader for
                // the current row.
                var previous = _storage.Get<T>(_index, lastToUse);
                var next = reader.Get(_field);

                if (previous != null)
                {
                    // Keeps the last non-null stored value, so gaps recomputed later still have a
                    // left endpoint.
                    _previous = previous;
                }

                if (_filler != null)
                {
                    // For example, with Interpolate on int?, previous 10, next 20 and count 2 give
                    // a step of (20 - 10) / 2 = 5 and a stored value of 15. A null on either side
                    // yields null for the averaging and interpolating fillers.
                    var current = _filler.Fill(previous, next, count);
                    _storage.Add(_index, current);
                    // A null result records row last as empty. A non-null result lets the
                    // backward, average and interpolate fillers overwrite earlier tracked gaps.
                    this.TryFillTrackedEmptyRows(last, lastToUse, current, count, next);

                    if (current != null)
                    {
                        // Once a filled value exists, the tracked rows are dropped, so the next
                        // run of gaps starts from an empty tracker.
                        _emptyRowsTracker.Clear();
                    }
                }
                else
                {
                    _storage.Add(_index, default(T));
                }
            }

            /// <summary>
            /// Keeps the first count seen for a row; later notes for the same row are ignored.
            /// </summary>
            private void NoteEmptyLine(int last, int count)
            {
                if (!_emptyRowsTracker.ContainsKey(last))
                {
                    _emptyRowsTracker.Add(last, count);
                }
            }

            /// <summary>
            /// index is the row position to note when value is null, not the column _index.
            /// </summary>
            private void TryFillTrackedEmptyRows(int index, int last, T value, int count, T next)
            {
                if (value == null)
                {
                    this.NoteEmptyLine(index, count);
                }
                else
                {
                    if (_filler is FillBackward<T>)
                    {
                        this.UpdateEmptyRowsWithValue(value);
                    }
                    if ((_filler is Interpolate<T>) || (_filler is Average<T>))
                    {
                        // Calculate and replace complete empty lines 
                        this.CalculateAndUpdateEmptyRows(next);
                    }
                }
            }

            /// <summary>
            /// Recomputes each tracked row that is still null in storage from _previous and next,
            /// using the count recorded for that row; rows that already hold a value keep it.
            /// </summary>
            private void CalculateAndUpdateEmptyRows(T next)
            {
                foreach (var pair in _emptyRowsTracker)
                {
                    var currentRow = _storage.Get<T>(_index, pair.Key);
                    if (currentRow == null)
                    {
                        // Calculate the average for the tracked empty rows
                        var average = this._filler.Fill(_previous, next, pair.Value);
                        _storage.Set(_index, pair.Key, average);
                    }
                }
            }

            /// <summary>
            /// Copies the newly available value into every tracked row that is still null.
            /// </summary>
            private void UpdateEmptyRowsWithValue(T value)
            {
                foreach (var pair in _emptyRowsTracker)
                {
                    var currentRow = _storage.Get<T>(_index, pair.Key);
                    if (currentRow == null)
                    {
                        _storage.Set(_index, pair.Key, value);
                    }
                }
            }
        }

        public class FillForward<T> : Filler<T>
        {
            /// <summary>
            /// Ignores next and count and repeats the earlier value.
            /// </summary>
            public T Fill(T previous, T next, int count)
            {
                return previous;
            }
        }

        public class FillBackward<T> : Filler<T>
        {
            public T Fill(T previous, T next, int count)
            {
                return next;
            }
        }

        public class AverageDouble : Average<double?>, Filler<double?>
        {
            /// <summary>
            /// A null on either side propagates through the lifted operators, giving null. For
            /// example, 3 and 4 give 3.5.
            /// </summary>
            public double? Fill(double? previous, double? next, int count)
            {
                var sum = previous + next;
                double d = 2;
                return sum / d;
            }
        }

        public class AverageLong : Average<long?>, Filler<long?>
        {
            public long? Fill(long? previous, long? next, int count)
            {
                // Integer division truncates toward zero: 3 and 4 give 3, and -3 and -4 give -3.
                var sum = previous + next;
                var d = (long)2;
                return sum / d;
            }
        }

        public class AverageInt : Average<int?>, Filler<int?>
        {
            public int? Fill(int? previous, int? next, int count)
            {
                if (previous == null || next == null)
                {
                    return null;
                }

                // Widening to long keeps the sum from overflowing: int.MaxValue plus int.MaxValue
                // halves back to int.MaxValue.
                return (int)(((long)previous.Value + next.Value) / 2);
            }
        }

        public class AverageUInt : Average<uint?>, Filler<uint?>
        {
            public uint? Fill(uint? previous, uint? next, int count)
            {
                // Summing as ulong? avoids uint overflow before halving, and the halved value
                // always fits back in uint.
                var sum = (ulong?)previous + next;
                var d = (uint)2;
                return (uint?)(sum / d);
            }
        }

        public class AverageShort : Average<short?>, Filler<short?>
        {
            public short? Fill(short? previous, short? next, int count)
            {
                var p = (int?)previous;
                var n = (int?)next;

                if (p == null || n == null)
                {
                    return null;
                }

                // The int sum of two shorts cannot overflow, and half of it stays within the short
                // range.
                return (short)((p.Value + n.Value) / 2);
            }
        }

        public class AverageFixedPoint : Average<FixedPoint?>, Filler<FixedPoint?>
        {
            public FixedPoint? Fill(FixedPoint? previous, FixedPoint? next, int count)
            {
                if (previous == null || next == null)
                {
                    return null;
                }

                // The mean is computed in double and converted back through
                // next.Value.ApplyFormatRound.
                return next.Value.ApplyFormatRound((previous.Value.AsDouble() + next.Value.AsDouble()) / 2d);
            }
        }

        public class InterpolateDouble : Interpolate<double?>, Filler<double?>
        {
            public double? Fill(double? previous, double? next, int count)
            {
                // Moves one step from previous toward next across count rows: previous 1.0, next
                // 2.0 and count 4 give 1.25. A count of zero yields infinity or NaN here.
                var step = (next - previous) / count;
                return previous + step;
            }
        }

        public class InterpolateLong : Interpolate<long?>, Filler<long?>
        {
            public long? Fill(long? previous, long? next, int count)
            {
                // The step is truncated by integer division. A count of zero throws
                // DivideByZeroException when both values are present.
                var step = (next - previous) / count;
                return previous + step;
            }
        }

        public class InterpolateInt : Interpolate<int?>, Filler<int?>
        {
            public int? Fill(int? previous, int? next, int count)
            {
                var step = (next - previous) / count;
                return previous + step;
            }
        }

        public class InterpolateShort : Interpolate<short?>, Filler<short?>
        {
            public short? Fill(short? previous, short? next, int count)
            {
                // Working in int keeps next - previous from overflowing short. For example,
                // previous -30000, next 30000 and count 3 give a step of 20000 and a result of
                // -10000.
                var p = (int?)previous;
                var n = (int?)next;
                var s = (int?)previous;
                var step = (n - s) / count;
                var current = p + step;
                return (short?)current;
            }
        }

        public class InterpolateUInt : Interpolate<uint?>, Filler<uint?>
        {
            public uint? Fill(uint? previous, uint? next, int count)
            {
                // Widening to long lets the difference go negative when next is below previous,
                // which uint subtraction could not represent: previous 10, next 4 and count 2 give
                // a step of -3 and a result of 7.
                long? p = previous;
                long? n = next;
                long? s = previous;
                var step = (n - s) / count;
                var current = p + step;
                return (uint?)current;
            }
        }

        public class InterpolateFixedPoint : Interpolate<FixedPoint?>, Filler<FixedPoint?>
        {
            public FixedPoint? Fill(FixedPoint? previous, FixedPoint? next, int count)
            {
                if (previous == null || next == null)
                {
                    return null;
                }
                else
                {
                    // Adds to previous one step of the difference divided by count, computed in
                    // double and converted back through next.Value.ApplyFormatRound.
                    return next.Value.ApplyFormatRound(previous.Value.AsDouble() + ((next.Value.AsDouble() - previous.Value.AsDouble()) / count));
                }
            }
        }

        /// <summary>
        /// Add(reader) stores raw values, Add with row positions stores a value while tracking
        /// gaps, and Fill stores a derived value for a row.
        /// </summary>
        public interface Evaluator
        {
            void Add(FieldReader reader);
            void Add(FieldReader reader, int last, int count, int averageLast);
            void Fill(FieldReader reader, int last, int count, int averageLast);
        }

        /// <summary>
        /// Produces a row's value from its neighbouring values and the gap count; implementations
        /// may ignore any of the arguments.
        /// </summary>
        public interface Filler<T>
        {
            T Fill(T previous, T next, int count);
        }
    }
}
