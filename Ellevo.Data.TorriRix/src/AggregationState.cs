/*
 * Builds per-field accumulators that fold a run of row values into one result and write it into a
 * CustomFieldsStorage column. Get chooses the wrapper and rewrites methods the field type cannot
 * support. State<T> accepts First, Last or SourceFields. ComparablesState<T>, for nullable
 * structs, adds Min, Max, Cumulation and plain or weighted Average. Callers feed rows through
 * Update and write the result with Complete. Complete keeps the accumulated values, so Reset must
 * run before the next group. Arithmetic accumulators compile their add and divide steps once per
 * closed type with expression trees.
 */
using QuadeRex.Functional;
using System;
using System.Linq.Expressions;

namespace Ellevo.Data.TorriRix
{
    internal static class AggregationState
    {
        /// <summary>
        /// Common surface of both wrappers, so callers can hold a mix of them regardless of each
        /// field's value type.
        /// </summary>
        public interface State
        {
            void Update(FieldReader reader, double weight);
            void Complete(bool overwrite);
            void Reset();
        }

        /// <summary>
        /// Overload for fields whose type is not a nullable struct; numeric methods become First
        /// because State&lt;T&gt; only builds First and Last accumulators and throws
        /// NotSupportedException for anything else.
        /// </summary>
        public static State Get<T>(CustomFieldsStorage storage, Field<T> field, bool hasWeight, FieldAggregationMethod method, int index) where T : IComparable<T>
        {
            if(method == FieldAggregationMethod.Average 
                || method == FieldAggregationMethod.Cumulation 
                || method == FieldAggregationMethod.Max 
                || method == FieldAggregationMethod.Min)
            {
                method = FieldAggregationMethod.First;
            }

            return new State<T>(storage, field, hasWeight, method, index);
        }

        /// <summary>
        /// Overload for nullable struct fields. When field.IsDateTimeType() holds, Average,
        /// Cumulation and SourceFields become First and weights are dropped, while Min, Max, First
        /// and Last pass through. For other types SourceFields becomes an unweighted Average.
        /// </summary>
        public static State Get<T>(CustomFieldsStorage storage, Field<T?> field, bool hasWeight, FieldAggregationMethod method, int index) where T : struct, IComparable<T>
        {
            if (field.IsDateTimeType())
            {
                if (method == FieldAggregationMethod.Average
                    || method == FieldAggregationMethod.Cumulation
                    || method == FieldAggregationMethod.SourceFields)
                {
                    method = FieldAggregationMethod.First;
                }

                hasWeight = false;
            }
            else if(method == FieldAggregationMethod.SourceFields)
            {
                return new ComparablesState<T>(storage, field, false, FieldAggregationMethod.Average, index);
            }

            return new ComparablesState<T>(storage, field, hasWeight, method, index);
        }

        /// <summary>
        /// Wraps a First or Last accumulator; values are taken from the reader as T and nulls are
        /// skipped, so First keeps the first non-null value seen.
        /// </summary>
        private class State<T>: State
        {
            private readonly CustomFieldsStorage _storage;
            private readonly Field<T> _field;
            private readonly NonComparingAggregationState<T> _state;
            private readonly int _index;

            public State(CustomFieldsStorage storage, Field<T> field, bool hasWeight, FieldAggregationMethod method, int index)
            {
                _storage = storage;
                _field = field;
                _index = index;

                switch (method)
                {
                    case FieldAggregationMethod.First:
                        _state = new First<T>();
                        break;
                    case FieldAggregationMethod.Last:
                        _state = new Last<T>();
                        break;
                    case FieldAggregationMethod.SourceFields:
                        _state = new First<T>();
                        break;
                    default:
                        throw new NotSupportedException($"The aggregation method: {nameof(FieldAggregationMethod)} - {method} is not supported.");
                }
            }

            /// <summary>
            /// With overwrite the result replaces the cell at column _index in the storage's last
            /// row, Count - 1; otherwise a new entry is appended at that column. The empty Option
            /// from a group with no values is passed through unchanged.
            /// </summary>
            public void Complete(bool overwrite)
            {
                if (overwrite)
                {
                    _storage.Set(_index, _storage.Count - 1, _state.Evaluate());
                }
                else
                {
                    _storage.Add(_index, _state.Evaluate());
                }
            }

            public void Reset()
            {
                _state.Reset();
            }

            public void Update(FieldReader reader, double weight)
            {
                var value = reader.Get(_field);

                if (value != null)
                {
                    _state.Add(value);
                }
            }
        }

        /// <summary>
        /// Wraps any accumulator for a nullable struct field and dispatches to the comparing or
        /// non-comparing interface according to the flag set in the constructor.
        /// </summary>
        private class ComparablesState<T> : State where T : struct, IComparable<T>
        {
            private readonly CustomFieldsStorage _storage;
            private readonly Field<T?> _field;
            private readonly AggregationStateImpl<T> _state;
            private readonly int _index;
            /// <summary>
            /// True for Min, Max, Cumulation and Average. Update and Complete use it to choose
            /// which interface to cast _state to, so it has to agree with the accumulator built in
            /// the constructor.
            /// </summary>
            private bool _isInComparablesAggregationState = true;

            public ComparablesState(CustomFieldsStorage storage, Field<T?> field, bool hasWeight, FieldAggregationMethod method, int index)
            {
                _storage = storage;
                _field = field;
                _index = index;

                switch (method)
                {
                    case FieldAggregationMethod.First:
                        _state = new First<T>();
                        break;
                    case FieldAggregationMethod.Last:
                        _state = new Last<T>();
                        break;
                    case FieldAggregationMethod.Min:
                        _state = new Min<T>();
                        break;
                    case FieldAggregationMethod.Max:
                        _state = new Max<T>();
                        break;
                    case FieldAggregationMethod.Cumulation:
                        _state = new Cumulation<T>();
                        break;
                    case FieldAggregationMethod.Average:
                        // hasWeight only matters here; the other accumulators receive the weight
                        // in Add but ignore it.
                        if (hasWeight)
                        {
                            _state = new WeightedAverage<T>();
                        }
                        else
                        {
                            _state = new Average<T>();
                        }
                        break;
                    case FieldAggregationMethod.SourceFields:
                        _state = new First<T>();
                        break;
                    default:
                        throw new Exception($"Missing {nameof(FieldAggregationMethod)} - {method}");
                }

                _isInComparablesAggregationState = method != FieldAggregationMethod.First && method != FieldAggregationMethod.Last;
            }

            /// <summary>
            /// Rows whose value is null are skipped entirely, so they add nothing to a count, sum
            /// or weight total.
            /// </summary>
            public void Update(FieldReader reader, double weight)
            {
                var value = reader.Get(_field);

                if (value.HasValue)
                {
                    if (_isInComparablesAggregationState)
                    {
                        (_state as ComparingAggregationState<T>).Add(value.Value, weight);
                    }
                    else
                    {
                        (_state as NonComparingAggregationState<T>).Add(value.Value);
                    }
                }
            }

            public void Complete(bool overwrite)
            {
                T? result;

                if (_isInComparablesAggregationState)
                {
                    result = ((ComparingAggregationState<T>)_state).Evaluate();
                }
                else
                {
                    var nonComparableResult = ((NonComparingAggregationState<T>)_state).Evaluate();
                    // Turns the Option from First or Last into T?, so a group with no values
                    // yields null just as the comparing accumulators do.
                    result = nonComparableResult.HasValue ? new T?(nonComparableResult.Value): new T?();
                }

                if (overwrite)
                {
                    _storage.Set(_index, _storage.Count - 1, result);
                }
                else
                {
                    _storage.Add(_index, result);
                }
            }

            public void Reset()
            {
                _state.Reset();
            }
        }


        /// <summary>
        /// Marker base so one field can hold either kind of accumulator; Reset is the only call
        /// shared by both kinds.
        /// </summary>
        private interface AggregationStateImpl<T>
        {
            void Reset();
        }

        private interface NonComparingAggregationState<T>: AggregationStateImpl<T>
        {
            void Add(T value);
            Option<T> Evaluate();
        }

        /// <summary>
        /// Keeps the first value added and ignores later ones until Reset clears it.
        /// </summary>
        private class First<T>: NonComparingAggregationState<T>
        {
            private Option<T> _value;
            
            public void Add(T value)
            {
                if (!_value.HasValue)
                {
                    _value = value;
                }
            }

            public Option<T> Evaluate()
            {
                return _value;
            }

            public void Reset()
            {
                _value = Option<T>.Empty;
            }
        }
        
        /// <summary>
        /// Overwrites on every Add, so Evaluate returns the latest value added.
        /// </summary>
        private class Last<T> : NonComparingAggregationState<T>
        {
            private Option<T> _value;
            
            public void Add(T value)
            {
                _value = value;
            }

            public Option<T> Evaluate()
            {
                return _value;
            }

            public void Reset()
            {
                _value = Option<T>.Empty;
            }
        }

        private interface ComparingAggregationState<T>: AggregationStateImpl<T> where T : struct
        {
            void Add(T value, double weight);
            T? Evaluate();
        }

        /// <summary>
        /// Keeps the smallest value; the strict comparison keeps the earlier of two equal values.
        /// Returns null until something is added.
        /// </summary>
        private class Min<T>: ComparingAggregationState<T> where T : struct, IComparable<T>
        {
            private T? _min;

            public void Add(T value, double weight)
            {
                if (!_min.HasValue || value.CompareTo(_min.Value) < 0)
                {
                    _min = value;
                }
            }

            public T? Evaluate()
            {
                return _min;
            }

            public void Reset()
            {
                _min = null;
            }
        }

        /// <summary>
        /// Mirror of Min with the comparison reversed; among equal values the first one stays.
        /// </summary>
        private class Max<T> : ComparingAggregationState<T> where T : struct, IComparable<T>
        {
            private T? _max;

            public void Add(T value, double weight)
            {
                if (!_max.HasValue || value.CompareTo(_max.Value) > 0)
                {
                    _max = value;
                }
            }

            public T? Evaluate()
            {
                return _max;
            }

            public void Reset()
            {
                _max = null;
            }
        }

        /// <summary>
        /// Running sum of values; _count exists only so that a group with no values evaluates to
        /// null rather than to default(T).
        /// </summary>
        private class Cumulation<T> : ComparingAggregationState<T> where T : struct, IComparable<T>
        {
            /// <summary>
            /// Compiled once per closed T when the type is first used. Expression.AddAssign throws
            /// InvalidOperationException when T defines no addition operator, which surfaces as a
            /// TypeInitializationException.
            /// </summary>
            private static readonly Action<Cumulation<T>, T> _add = CompileAdd();

            private T _cumulation;
            private int _count;

            public void Add(T value, double weight)
            {
                _add(this, value);
            }

            public T? Evaluate()
            {
                return _count > 0 ? new T?(_cumulation) : new T?();
            }

            public void Reset()
            {
                _cumulation = default(T);
                _count = 0;
            }

            /// <summary>
            /// The expression reaches the private fields by their names as strings, so renaming
            /// _count or _cumulation breaks this at run time, not at compile time.
            /// </summary>
            private static Action<Cumulation<T>, T> CompileAdd()
            {
                var state = Expression.Parameter(typeof(Cumulation<T>), "state");
                var value = Expression.Parameter(typeof(T), "value");
                var countAccess = Expression.PropertyOrField(state, "_count");
                var cumulationAccess = Expression.PropertyOrField(state, "_cumulation");

                var block = Expression.Block(
                    Expression.PreIncrementAssign(countAccess),
                    Expression.AddAssign(cumulationAccess, value)
                );

                return Expression.Lambda<Action<Cumulation<T>, T>>(block, state, value).Compile();
            }
        }

        /// <summary>
        /// Unweighted mean computed with T's own division: int values 3 and 4 give sum 7 and count
        /// 2, so 7 / 2 = 3 for int but 3.5 for decimal.
        /// </summary>
        private class Average<T> : ComparingAggregationState<T> where T : struct
        {
            private static readonly Action<Average<T>, T> _add = CompileAdd();
            private static readonly Func<T, int, T?> _evaluate = CompileEvaluate();

            private T _sum;
            private int _count;

            public void Add(T value, double weight)
            {
                _add(this, value);
            }

            public T? Evaluate()
            {
                return _evaluate(_sum, _count);
            }

            public void Reset()
            {
                _sum = default(T);
                _count = 0;
            }

            private static Action<Average<T>, T> CompileAdd()
            {
                var state = Expression.Parameter(typeof(Average<T>), "state");
                var value = Expression.Parameter(typeof(T), "value");
                var sumAccess = Expression.PropertyOrField(state, "_sum");
                var countAccess = Expression.PropertyOrField(state, "_count");

                var block = Expression.Block(
                    Expression.AddAssign(sumAccess, value),
                    Expression.PreIncrementAssign(countAccess)
                );

                return Expression.Lambda<Action<Average<T>, T>>(block, state, value).Compile();
            }

            /// <summary>
            /// Count is converted to T before dividing, so the division uses T's own operator; with
            /// a count of zero the result is null.
            /// </summary>
            private static Func<T, int, T?> CompileEvaluate()
            {
                var sum = Expression.Parameter(typeof(T), "sum");
                var count = Expression.Parameter(typeof(int), "count");

                var convert = Expression.Condition(
                    Expression.GreaterThan(count, Expression.Constant(0)),
                    Expression.Convert(Expression.Divide(sum, Expression.Convert(count, typeof(T))), typeof(T?)),
                    Expression.Default(typeof(T?)));

                return Expression.Lambda<Func<T, int, T?>>(convert, sum, count).Compile();
            }
        }

        /// <summary>
        /// Weighted mean kept in double whatever T is. Each Add accumulates value * weight and
        /// weight. Values 10 with weight 2 and 20 with weight 1 give 40 / 3 = 13.33, and the final
        /// conversion back to T yields 13 for int.
        /// </summary>
        private class WeightedAverage<T> : ComparingAggregationState<T> where T : struct
        {
            private static readonly Action<WeightedAverage<T>, T, double> _add = CompileAdd();
            private static readonly Func<double, double, T?> _evaluate = CompileEvaluate();

            private double _sum;
            private double _denom;


            public void Add(T value, double weight)
            {
                _add(this, value, weight);
            }

            public T? Evaluate()
            {
                return _evaluate(_sum, _denom);
            }

            public void Reset()
            {
                _sum = 0.0;
                _denom = 0.0;
            }

            private static Action<WeightedAverage<T>, T, double> CompileAdd()
            {
                var state = Expression.Parameter(typeof(WeightedAverage<T>), "state");
                var value = Expression.Parameter(typeof(T), "value");
                var weight = Expression.Parameter(typeof(double), "weight");
                var sumAccess = Expression.PropertyOrField(state, "_sum");
                var denomAccess = Expression.PropertyOrField(state, "_denom");

                var weightedValue = Expression.Multiply(Expression.Convert(value, typeof(double)), weight);

                var block = Expression.Block(
                    Expression.AddAssign(sumAccess, weightedValue),
                    Expression.AddAssign(denomAccess, weight)
                );

                return Expression.Lambda<Action<WeightedAverage<T>, T, double>>(block, state, value, weight).Compile();
            }

            /// <summary>
            /// A total weight of zero or below yields null. The cast from double to T? is an
            /// explicit numeric conversion, so fractions are dropped for integer types.
            /// </summary>
            private static Func<double, double, T?> CompileEvaluate()
            {
                var sum = Expression.Parameter(typeof(double), "sum");
                var denom = Expression.Parameter(typeof(double), "denom");

                var convert = Expression.Condition(
                    Expression.GreaterThan(denom, Expression.Constant(0.0)),
                    Expression.Convert(Expression.Divide(sum, denom), typeof(T?)),
                    Expression.Default(typeof(T?)));

                return Expression.Lambda<Func<double, double, T?>>(convert, sum, denom).Compile();
            }
        }
    }
}
