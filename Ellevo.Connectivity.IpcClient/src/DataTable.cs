/*
 * Stores rows keyed by TKey in column form, with one Column per input field except an optionally
 * excluded key field. The constructor builds each column from a sample row: an empty field yields
 * an EmptyColumn placeholder, and any other field gets a typed store chosen by ColumnUtils from
 * the field's type. A typed store is bounded (CircularList) when maxCount is given and unbounded
 * (DeckList) otherwise. Add and Write ask a KeyGenerator for a key, then update the row if the key
 * is already in the SortedList map or insert a new one, repeating while hasMore stays true. The
 * map's Keys view doubles as the list that maps row positions, in key order, to storage indices.
 */
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using QuadeRex.Authentication;
using QuadeRex.Diagnostics;

namespace Ellevo.Connectivity.IpcClient
{
	public sealed partial class DataTable<TKey> : IEnumerable<DataTableRow<TKey>>
	{
		#region Nested Types

		#region Delegates

		/// <summary>
		/// Creates a new list instance for storing data
		/// </summary>
		/// <typeparam name="TData"></typeparam>
		/// <typeparam name="TList"></typeparam>
		/// <param name="initList"></param>
		/// <returns></returns>
		public delegate TList StoreMaker<TData, TList>(IEnumerable<TData> initList = null)
			where TList : IList<TData>;

		/// <summary>
		/// Builds a row key from a slice of field values at the given element index. Add and Write
		/// reset hasMore to false before each call and call the generator again for as long as it,
		/// or the update that follows, sets hasMore to true.
		/// </summary>
		public delegate TKey KeyGenerator(in ReadOnlySlice<FieldValue> values, int index, ref bool hasMore);

		/// <summary>
		/// Factory signature used by the ColumnUtils type table; it receives the bound and the
		/// placeholder count to prefill.
		/// </summary>
		private delegate Column ColumnMaker(in ColumnSpec spec);

		#endregion

		/// <summary>
		/// A strongly typed abstract data column. Encapsulates a store ('data array')
		/// and presents the ability to select individual items from it in the form of
		/// <see cref="FieldValue"/> structures.
		/// </summary>
		/// <typeparam name="TData">The primitive data type under use</typeparam>
		/// <typeparam name="TStore">The specific <see cref="IList{TData}"/> implementation under use as the underlying data store.</typeparam>
		internal abstract class TypedColumn<TData, TStore> : Column
			where TStore : IList<TData>
		{
			/// <summary>
			/// All reads, writes and conversions of this column go through this one store; its
			/// Count is the column's row count.
			/// </summary>
			readonly TStore _dataStore;

			protected TypedColumn(TStore dataStore)
			{
				_dataStore = dataStore;
			}

			/// <summary>
			/// Mirrors the store's count, which for a circular store includes any prefilled
			/// placeholder slots.
			/// </summary>
			public int Count => _dataStore.Count;

			/// <summary>
			/// Converts on every access; no FieldValue is cached, so each index read builds a new
			/// FieldValue from the stored primitive.
			/// </summary>
			public FieldValue this[int index] => ToFieldValue(_dataStore[index]);

			#region Abstract Operations

			/// <summary>
			/// Materializes a <see cref="FieldValue"/> from a value of the data type.
			/// </summary>
			/// <param name="value"></param>
			/// <returns></returns>
			protected abstract FieldValue ToFieldValue(TData value);

			/// <summary>
			/// Materializes a the data type from a <see cref="FieldValue"/> and an index.
			/// </summary>
			/// <param name="value"></param>
			/// <param name="index"></param>
			/// <param name="hasMore"></param>
			/// <returns></returns>
			protected abstract TData FromFieldValue(in FieldValue value, int index, ref bool hasMore);

			#endregion

			/// <summary>
			/// Empties the store but keeps the column object, so the column's element type survives
			/// DataTable.Clear.
			/// </summary>
			public void Clear() => _dataStore.Clear();

			/// <summary>
			/// Gets the internal value at the given index.
			/// </summary>
			/// <param name="index"></param>
			/// <returns></returns>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			protected TData Read(int index)
				=> _dataStore[index];

			/// <summary>
			/// Appends one converted value as a new row at the end of the store.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			protected void Add(TData value)
				=> _dataStore.Add(value);

			/// <summary>
			/// Overwrites an existing slot; index must already be within the store, because nothing
			/// is appended here.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			protected void Write(TData value, int index)
				=> _dataStore[index] = value;

			/// <inheritdoc cref="Column.Add"/>
			public virtual void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(FromFieldValue(value, index, ref hasMore));

			/// <inheritdoc cref="Column.Update"/>
			public virtual void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				ExceptionHelpers.ThrowIfIndexOutOfRange(index, Count);
				// The value is converted before the store is touched, so a conversion that throws
				// leaves the slot unchanged.
				Write(FromFieldValue(value, index, ref hasMore), itemIndex);
			}

			/// <inheritdoc cref="Column.RemoveAt"/>
			public void RemoveAt(int index)
				=> _dataStore.RemoveAt(index);

			/// <summary>
			/// Converts lazily as iteration advances; the using block disposes the store enumerator
			/// when the loop ends or the caller stops early.
			/// </summary>
			public IEnumerator<FieldValue> GetEnumerator()
			{
				using (var enumerator = _dataStore.GetEnumerator())
					while (enumerator.MoveNext())
						yield return ToFieldValue(enumerator.Current);
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
				=> GetEnumerator();

			/// <summary>
			/// Implemented through IndexOf, so it costs a full linear scan with conversion when the
			/// item is absent.
			/// </summary>
			bool IReadOnlyCollectionEx<FieldValue>.Contains(FieldValue item)
				=> ((IReadOnlyListEx<FieldValue>)this).IndexOf(item) >= 0;

			/// <summary>
			/// Compares converted FieldValues with the default equality comparer, so matching
			/// follows FieldValue equality, not the raw stored primitive; returns the first match
			/// or -1.
			/// </summary>
			int IReadOnlyListEx<FieldValue>.IndexOf(FieldValue item)
			{
				for (int i = 0; i < Count; i++)
					if (EqualityComparer<FieldValue>.Default.Equals(this[i], item))
						return i;

				return -1;
			}

			protected static void ThrowIndexOutOfRange()
				=> throw new IndexOutOfRangeException();
		}

		/// <summary>
		/// Describes how a new column store is built: MaxCount null means an unbounded store, and
		/// EmptyValuesToPrepend is the number of null-marker slots to prefill so a replacement
		/// column lines up with rows an EmptyColumn already counted.
		/// </summary>
		internal readonly struct ColumnSpec
		{
			public int? MaxCount { get; }
			public int EmptyValuesToPrepend { get; }
			public ColumnSpec(int? maxCount, int emptyValuesToPrepend = 0)
				=> (MaxCount, EmptyValuesToPrepend)
					= (maxCount, emptyValuesToPrepend);

			/// <summary>
			/// Formats as "bound | prepend", for example new ColumnSpec(100, 3) gives "100 | 3" and
			/// new ColumnSpec(null) gives "&lt;null&gt; | 0".
			/// </summary>
			public override string ToString()
				=> $"{MaxCount?.ToString() ?? "<null>"} | {EmptyValuesToPrepend}";
		}

		/// <summary>
		/// Builds stores that already contain placeholder values, so that a column created after
		/// some rows exist stays aligned by row index.
		/// </summary>
		private static class StoreMakers
		{
			/// <summary>
			/// Writes the placeholder into the first min(emptyValuesCount, capacity) slots by
			/// index; for example capacity 5 with 8 empties writes slots 0 to 4 only.
			/// </summary>
			public static CircularList<T> MakeCircularList<T>(int capacity, T initValue, int emptyValuesCount)
			{
				var result = new CircularList<T>(capacity);

				for (int i = 0, count = Math.Min(emptyValuesCount, capacity); i < count; ++i)
					result[i] = initValue;

				return result;
			}

			/// <summary>
			/// Unbounded variant: appends exactly emptyValuesCount copies of initValue, with no
			/// clamping because there is no capacity.
			/// </summary>
			public static DeckList<T> MakeList<T>(T initValue, int emptyValuesCount)
			{
				var result = new DeckList<T>();
				result.AddRange(ReadOnlyCollectionExtensions.MakeRepeater(emptyValuesCount, initValue));
				return result;
			}
		}

		/// <summary>
		/// Maps a FieldType to the factory for its column. Scalar and array variants share one
		/// factory, so the stored element type is the same whether the first value seen was single
		/// or array, and CompressedString uses the string column.
		/// </summary>
		internal static class ColumnUtils
		{
			/// <summary>
			/// Filled once in the static constructor and only read afterwards.
			/// </summary>
			private static readonly ReadOnlyMap<FieldType, ColumnMaker> __columnGenerators;

			static ColumnUtils()
			{
				var columnGenerators = new MapBuilder<FieldType, ColumnMaker>();
				columnGenerators.Add(FieldType.Double, MakeDoubleColumn);
				columnGenerators.Add(FieldType.DoubleArray, MakeDoubleColumn);
				columnGenerators.Add(FieldType.Int64, MakeLongColumn);
				columnGenerators.Add(FieldType.Int64Array, MakeLongColumn);
				columnGenerators.Add(FieldType.Integer, MakeIntColumn);
				columnGenerators.Add(FieldType.IntArray, MakeIntColumn);
				columnGenerators.Add(FieldType.UInt32, MakeUIntColumn);
				columnGenerators.Add(FieldType.UInt32Array, MakeUIntColumn);
				columnGenerators.Add(FieldType.Int16, MakeShortColumn);
				columnGenerators.Add(FieldType.Int16Array, MakeShortColumn);
				columnGenerators.Add(FieldType.String, MakeStringColumn);
				columnGenerators.Add(FieldType.StringArray, MakeStringColumn);
				columnGenerators.Add(FieldType.CompressedString, MakeStringColumn);
				columnGenerators.Add(FieldType.Bool, MakeBoolColumn);
				columnGenerators.Add(FieldType.BoolArray, MakeBoolColumn);
				columnGenerators.Add(FieldType.DateTime, MakeDateTimeColumn);
				columnGenerators.Add(FieldType.DateTimeArray, MakeDateTimeColumn);
				columnGenerators.Add(FieldType.Date, MakeDateColumn);
				columnGenerators.Add(FieldType.DateArray, MakeDateColumn);
				columnGenerators.Add(FieldType.Time, MakeTimeOfDayColumn);
				columnGenerators.Add(FieldType.TimeArray, MakeTimeOfDayColumn);
				columnGenerators.Add(FieldType.MonthDay, MakeAnnualDateColumn);
				columnGenerators.Add(FieldType.MonthDayArray, MakeAnnualDateColumn);

				__columnGenerators = columnGenerators;
			}

			/// <summary>
			/// Creates a new column of the given <paramref name="fieldValue"/> type.
			/// </summary>
			/// <param name="fieldValue"></param>
			/// <param name="spec"></param>
			/// <param name="column"></param>
			/// <returns></returns>
			public static bool TryMakeColumn(in FieldValue fieldValue, in ColumnSpec spec, out Column column)
			{
				// Fixed-point types bypass the table because the column keeps the price base code
				// taken from this sample value; when the value yields no code, the default
				// PriceBaseCode is used.
				if (fieldValue.Type == FieldType.PbcValue || fieldValue.Type == FieldType.PbcValueArray)
				{
					column = MakeFixedPointColumn(fieldValue.ToPriceCode().GetValueOrDefault(), spec);
					return true;
				}

				// Types missing from the table produce false with a null column;
				// GenerateNonEmptyColumnFromField turns that into an ArgumentException.
				if (__columnGenerators.TryGetValue(fieldValue.Type, out var generator))
				{
					column = generator(spec);
					return true;
				}

				column = null;
				return false;
			}

			/// <summary>
			/// Every factory below follows the same shape: a circular store when MaxCount is set,
			/// otherwise a DeckList, prefilled with that type's missing-value marker; here the
			/// marker is NaN.
			/// </summary>
			private static Column MakeDoubleColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, double.NaN, spec.EmptyValuesToPrepend);
					return new DoubleColumn<CircularList<double>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(double.NaN, spec.EmptyValuesToPrepend);
					return new DoubleColumn<DeckList<double>>(store);
				}
			}

			private static Column MakeLongColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					// long.MinValue is the placeholder for a missing Int64, both in the bounded
					// and the unbounded store.
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, long.MinValue, spec.EmptyValuesToPrepend);
					return new LongColumn<CircularList<long>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(long.MinValue, spec.EmptyValuesToPrepend);
					return new LongColumn<DeckList<long>>(store);
				}
			}

			private static Column MakeIntColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					// int.MinValue is the placeholder for a missing Integer.
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, int.MinValue, spec.EmptyValuesToPrepend);
					return new IntColumn<CircularList<int>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(int.MinValue, spec.EmptyValuesToPrepend);
					return new IntColumn<DeckList<int>>(store);
				}
			}

			private static Column MakeUIntColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					// uint.MaxValue is the placeholder, since an unsigned type has no negative
					// minimum to reserve.
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, uint.MaxValue, spec.EmptyValuesToPrepend);
					return new UIntColumn<CircularList<uint>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(uint.MaxValue, spec.EmptyValuesToPrepend);
					return new UIntColumn<DeckList<uint>>(store);
				}
			}

			private static Column MakeShortColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					// short.MinValue is the placeholder for a missing Int16.
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, short.MinValue, spec.EmptyValuesToPrepend);
					return new ShortColumn<CircularList<short>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(short.MinValue, spec.EmptyValuesToPrepend);
					return new ShortColumn<DeckList<short>>(store);
				}
			}

			private static Column MakeStringColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					// A null string is the placeholder for a missing value.
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, default(string), spec.EmptyValuesToPrepend);
					return new StringColumn<CircularList<string>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(default(string), spec.EmptyValuesToPrepend);
					return new StringColumn<DeckList<string>>(store);
				}
			}

			/// <summary>
			/// Uses bool? stores in which null is the missing state; BoolColumn.ToFieldValue maps
			/// that null back to the Empty constant.
			/// </summary>
			private static Column MakeBoolColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					var store = new TriStateCircularList(spec.MaxCount.Value);
					return new BoolColumn<TriStateCircularList>(store);
				}
				else
				{
					var store = new TriStateList(spec.EmptyValuesToPrepend);
					return new BoolColumn<TriStateList>(store);
				}
			}

			private static Column MakeDateTimeColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					// The DateTime placeholder comes from FieldValueConstants; the Date,
					// time-of-day and annual-date factories below use their own markers from the
					// same class.
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, FieldValueConstants.DateTimeNullMarker, spec.EmptyValuesToPrepend);
					return new DateTimeColumn<CircularList<DateTime>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(FieldValueConstants.DateTimeNullMarker, spec.EmptyValuesToPrepend);
					return new DateTimeColumn<DeckList<DateTime>>(store);
				}
			}

			private static Column MakeDateColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, FieldValueConstants.DateNullMarker, spec.EmptyValuesToPrepend);
					return new DateColumn<CircularList<Date>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(FieldValueConstants.DateNullMarker, spec.EmptyValuesToPrepend);
					return new DateColumn<DeckList<Date>>(store);
				}
			}

			private static Column MakeTimeOfDayColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, FieldValueConstants.TimeOfDayNullMarker, spec.EmptyValuesToPrepend);
					return new TimeOfDayColumn<CircularList<TimeOfDay>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(FieldValueConstants.TimeOfDayNullMarker, spec.EmptyValuesToPrepend);
					return new TimeOfDayColumn<DeckList<TimeOfDay>>(store);
				}
			}

			private static Column MakeAnnualDateColumn(in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, FieldValueConstants.AnnualDateNullMarker, spec.EmptyValuesToPrepend);
					return new AnnualDateColumn<CircularList<AnnualDate>>(store);
				}
				else
				{
					var store = StoreMakers.MakeList(FieldValueConstants.AnnualDateNullMarker, spec.EmptyValuesToPrepend);
					return new AnnualDateColumn<DeckList<AnnualDate>>(store);
				}
			}

			/// <summary>
			/// Stores raw long values with long.MinValue as the placeholder and keeps the price
			/// base code once per column, for use when values are turned back into FieldValues.
			/// </summary>
			public static Column MakeFixedPointColumn(PriceBaseCode code, in ColumnSpec spec)
			{
				if (spec.MaxCount.HasValue)
				{
					var store = StoreMakers.MakeCircularList(spec.MaxCount.Value, long.MinValue, spec.EmptyValuesToPrepend);
					return new FixedPointColumn<CircularList<long>>(store, code);
				}
				else
				{
					var store = StoreMakers.MakeList(long.MinValue, spec.EmptyValuesToPrepend);
					return new FixedPointColumn<DeckList<long>>(store, code);
				}
			}
		}

		/// <summary>
		/// Row storage for one field. Add appends a row and Update overwrites row itemIndex; in
		/// both, index selects the element inside an array-valued FieldValue, and hasMore is passed
		/// by reference to the value conversion.
		/// </summary>
		internal interface Column : IReadOnlyListEx<FieldValue>
		{
			void Add(in FieldValue value, int index, ref bool hasMore);
			void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore);
			void RemoveAt(int index);
			void Clear();
		}

		#region Column Implementations


		/// <summary>
		/// Like the other typed columns below, it overrides Add and Update to call ReadDirect
		/// directly instead of going through the virtual FromFieldValue.
		/// </summary>
		private sealed class AnnualDateColumn<TStore> : TypedColumn<AnnualDate, TStore>
			where TStore : IList<AnnualDate>
		{
			public AnnualDateColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static AnnualDate ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToAnnualDateDirect(index, ref hasMore);

			protected sealed override AnnualDate FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(AnnualDate value)
				=> FieldValue.FromAnnualDateArrayValue(value);


			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				// An empty incoming value means "no change", so the stored value at itemIndex is
				// kept rather than cleared.
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// Implements Column directly instead of deriving from TypedColumn, because its store holds
		/// bool? and null is treated as the missing state.
		/// </summary>
		private sealed class BoolColumn<TStore> : Column
			where TStore : IList<bool?>
		{
			private readonly TStore _data;

			public BoolColumn(TStore store)
				=> _data = store;

			public FieldValue this[int index] => ToFieldValue(_data[index]);

			public int Count => _data.Count;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static bool? ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToBoolDirect(index, ref hasMore);

			public void Add(in FieldValue value, int index, ref bool hasMore)
				=> _data.Add(ReadDirect(in value, index, ref hasMore));

			public void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				// As in the typed columns, an empty incoming value leaves row itemIndex unchanged.
				if (!value.IsEmpty)
					_data[itemIndex] = ReadDirect(in value, index, ref hasMore);
			}

			public void RemoveAt(int index)
				=> _data.RemoveAt(index);

			/// <summary>
			/// Converts the item to bool? and defers to the store's Contains, so an empty item
			/// matches a null slot if ToBoolDirect maps it to null.
			/// </summary>
			public bool Contains(FieldValue item)
				=> _data.Contains(item.ToBoolDirect());

			/// <summary>
			/// Linear scan on nullable values: null equals only null, and true or false match only
			/// themselves; returns the first matching row or -1.
			/// </summary>
			public int IndexOf(FieldValue item)
			{
				var value = item.ToBoolDirect();
				for (int i = 0; i < _data.Count; i++)
					if (value == _data[i])
						return i;

				return -1;
			}

			public void Clear() => _data.Clear();

			/// <summary>
			/// Explicit interface members forward to the public methods so both call paths run the
			/// same code.
			/// </summary>
			void Column.Add(in FieldValue value, int index, ref bool hasMore)
				=> this.Add(value, index, ref hasMore);

			void Column.Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
				=> this.Update(itemIndex, value, index, ref hasMore);

			/// <summary>
			/// Three-way mapping: null gives the Empty constant, true gives True, false gives
			/// False; no new value is built per call.
			/// </summary>
			static FieldValue ToFieldValue(bool? value)
				=> value == null ? FieldValueConstants.Empty : value.Value ? FieldValueConstants.True : FieldValueConstants.False;

			/// <summary>
			/// Returns the struct enumerator so that foreach over the concrete type avoids
			/// allocating.
			/// </summary>
			public Enumerator GetEnumerator()
				=> new Enumerator(this._data);

			IEnumerator<FieldValue> IEnumerable<FieldValue>.GetEnumerator()
				=> this.GetEnumerator();

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
				=> this.GetEnumerator();

			/// <summary>
			/// _index holds the position of the next element to read, and Current is the value
			/// converted on the last successful MoveNext.
			/// </summary>
			public struct Enumerator
				: IEnumerator<FieldValue>
			{
				private readonly TStore _list;
				private int _index;

				public FieldValue Current { get; private set; }

				public Enumerator(TStore list)
				{
					_list = list;
					_index = 0;
					Current = FieldValueConstants.Empty;
				}

				object System.Collections.IEnumerator.Current => Current;

				public bool MoveNext()
				{
					// The unsigned cast folds the lower-bound check into one comparison; the count
					// is read on every step, so rows added during iteration are visited.
					if ((uint)_index < _list.Count)
					{
						Current = ToFieldValue(_list[_index++]);
						return true;
					}

					// After the end, Current goes back to Empty so a stale row value is not
					// exposed.
					Current = FieldValueConstants.Empty;
					return false;
				}

				/// <summary>
				/// Reset only rewinds the position; Current keeps its last value until the next
				/// MoveNext.
				/// </summary>
				public void Reset() => _index = 0;

				public void Dispose() { }
			}
		}

		/// <summary>
		/// Date values use the Date array conversion; an empty incoming value in Update keeps the
		/// stored date.
		/// </summary>
		private sealed class DateColumn<TStore> : TypedColumn<Date, TStore> where TStore : IList<Date>
		{
			public DateColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static Date ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToDateDirect(index, ref hasMore);

			protected sealed override Date FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(Date value)
				=> FieldValue.FromDateArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// FromFieldValue calls ToDateTimeDirect itself instead of ReadDirect; both paths perform
		/// the same conversion.
		/// </summary>
		private sealed class DateTimeColumn<TStore> : TypedColumn<DateTime, TStore> where TStore : IList<DateTime>
		{
			public DateTimeColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static DateTime ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToDateTimeDirect(index, ref hasMore);

			protected sealed override DateTime FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> value.ToDateTimeDirect(index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(DateTime value)
				=> FieldValue.FromDateTimeArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// Missing doubles are stored as NaN by the factory, and the value is turned back into a
		/// FieldValue through FromDoubleArrayValue.
		/// </summary>
		private sealed class DoubleColumn<TStore> : TypedColumn<double, TStore> where TStore : IList<double>
		{
			public DoubleColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static double ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToDoubleDirect(index, ref hasMore);

			protected sealed override double FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(double value)
				=> FieldValue.FromDoubleArrayValue(in value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		internal sealed partial class EmptyColumn : Column
		{
			/// <summary>
			/// Upper bound on Count; a null MaxCount in the spec is treated as int.MaxValue, which
			/// means unbounded.
			/// </summary>
			private readonly int _maxCount;

			public EmptyColumn(in ColumnSpec spec)
			{
				this._maxCount = spec.MaxCount ?? int.MaxValue;
				// Starts with the prepend count clamped to the bound; for example ColumnSpec(2, 5)
				// gives Count 2.
				this.Count = Math.Min(spec.EmptyValuesToPrepend, _maxCount);
			}

			/// <summary>
			/// Every valid row reads as the Empty constant; an out-of-range index throws instead.
			/// </summary>
			public FieldValue this[int index]
			{
				get
				{
					ExceptionHelpers.ThrowIfIndexOutOfRange(index, Count);
					return FieldValueConstants.Empty;
				}
			}

			public int Count { get; private set; }

			/// <summary>
			/// True only when the item is empty and at least one row exists.
			/// </summary>
			public bool Contains(FieldValue item)
				=> item.IsEmpty && Count > 0;

			/// <summary>
			/// Every row is empty, so the first match is always row 0 when any row exists.
			/// </summary>
			public int IndexOf(FieldValue item)
				=> item.IsEmpty && Count > 0 ? 0 : -1;

			public Enumerator GetEnumerator()
				=> new Enumerator(Count);

			IEnumerator<FieldValue> IEnumerable<FieldValue>.GetEnumerator()
				=> GetEnumerator();

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
				=> GetEnumerator();

			/// <summary>
			/// Only the counter is reset; the column stays an EmptyColumn until a real value
			/// replaces it.
			/// </summary>
			public void Clear() => Count = 0;

			/// <summary>
			/// Accepts only empty values and throws ArgumentException for any other.
			/// </summary>
			public void Add(in FieldValue value)
			{
				if (!value.IsEmpty)
					ExceptionHelpers.ThrowArgument($"Only empty {nameof(FieldValue)} instances are expected.");

				// At the bound the count stops growing; for example with _maxCount 3 and Count 3
				// another Add leaves Count at 3.
				if (Count < _maxCount)
					Count++;
			}

			public void Add(in FieldValue value, int index, ref bool hasMore)
				=> this.Add(value);

			void Column.Add(in FieldValue value, int index, ref bool hasMore)
				=> this.Add(value, index, ref hasMore);

			/// <summary>
			/// Checks itemIndex first, then treats an empty value as a no-op. A reset is allowed
			/// and changes nothing, since every row is already empty, and any real value throws.
			/// </summary>
			public void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				ExceptionHelpers.ThrowIfIndexOutOfRange(itemIndex, Count);

				if (value.IsEmpty)
					return;

				if (!value.IsReset)
					ExceptionHelpers.ThrowArgument($"Only empty {nameof(FieldValue)} instances are expected.");
			}

			void Column.Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
				=> this.Update(itemIndex, value, index, ref hasMore);

			/// <summary>
			/// Every row is identical, so removing one only lowers Count once the index is checked.
			/// </summary>
			public void RemoveAt(int index)
			{
				ExceptionHelpers.ThrowIfIndexOutOfRange(index, Count);
				this.Count--;
			}

			public partial struct Enumerator
				: IEnumerator<FieldValue>
			{
				/// <summary>
				/// _index starts at -1, before the first row; the enumerator never reads data, only
				/// counts positions.
				/// </summary>
				private readonly int _count;
				private int _index;

				public Enumerator(int count)
				{
					_count = count;
					_index = -1;
				}

				FieldValue IEnumerator<FieldValue>.Current => Current;

				object System.Collections.IEnumerator.Current => Current;

				/// <summary>
				/// On exhaustion _index is parked at _count, so further MoveNext calls keep
				/// returning false until Reset.
				/// </summary>
				public bool MoveNext()
				{
					var next = _index + 1;
					if ((uint)next < (uint)_count)
					{
						_index = next;
						return true;
					}

					_index = _count;
					return false;
				}

				public void Reset()
					=> _index = -1;

				public void Dispose() { }
			}
		}

		/// <summary>
		/// Stores only the raw long for each row and rebuilds the FieldValue with the column's
		/// price base code on every read.
		/// </summary>
		internal sealed class FixedPointColumn<TStore> : TypedColumn<long, TStore> where TStore : IList<long>
		{
			private readonly PriceBaseCode _code;

			public FixedPointColumn(TStore store, PriceBaseCode code)
				: base(store)
			{
				_code = code;
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static long ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToPbcValueDirect(index, ref hasMore);

			protected sealed override long FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(long value)
				=> FieldValue.FromPbcArrayValue(value, _code);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// Integer column whose missing value, int.MinValue, is placed by the factory; Update skips
		/// empty incoming values.
		/// </summary>
		private sealed class IntColumn<TStore> : TypedColumn<int, TStore> where TStore : IList<int>
		{
			public IntColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static int ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToIntDirect(index, ref hasMore);

			protected sealed override int FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(int value)
				=> FieldValue.FromIntArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// Int64 column whose missing value, long.MinValue, is placed by the factory; Update skips
		/// empty incoming values.
		/// </summary>
		private sealed class LongColumn<TStore> : TypedColumn<long, TStore> where TStore : IList<long>
		{
			public LongColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static long ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToInt64Direct(index, ref hasMore);

			protected sealed override long FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(long value)
				=> FieldValue.FromInt64ArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// Int16 column whose missing value, short.MinValue, is placed by the factory; Update skips
		/// empty incoming values.
		/// </summary>
		private sealed class ShortColumn<TStore> : TypedColumn<short, TStore> where TStore : IList<short>
		{
			public ShortColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static short ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToInt16Direct(index, ref hasMore);

			protected sealed override short FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(short value)
				=> FieldValue.FromInt16ArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// Holds String, StringArray and CompressedString fields, all read through ToStringDirect;
		/// null is the missing value.
		/// </summary>
		private sealed class StringColumn<TStore> : TypedColumn<string, TStore> where TStore : IList<string>
		{
			public StringColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static string ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToStringDirect(index, ref hasMore);

			protected sealed override string FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(string value)
				=> FieldValue.FromStringArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// TimeOfDay column using the FieldValueConstants null marker; Update skips empty incoming
		/// values.
		/// </summary>
		private sealed class TimeOfDayColumn<TStore> : TypedColumn<TimeOfDay, TStore> where TStore : IList<TimeOfDay>
		{
			public TimeOfDayColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static TimeOfDay ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToTimeOfDayDirect(index, ref hasMore);

			protected sealed override TimeOfDay FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(TimeOfDay value)
				=> FieldValue.FromTimeOfDayArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		/// <summary>
		/// UInt32 column whose missing value is uint.MaxValue; Update skips empty incoming values.
		/// </summary>
		private sealed class UIntColumn<TStore> : TypedColumn<uint, TStore> where TStore : IList<uint>
		{
			public UIntColumn(TStore store)
				: base(store) { }

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			static uint ReadDirect(in FieldValue value, int index, ref bool hasMore)
				=> value.ToUInt32Direct(index, ref hasMore);

			protected sealed override uint FromFieldValue(in FieldValue value, int index, ref bool hasMore)
				=> ReadDirect(in value, index, ref hasMore);

			protected sealed override FieldValue ToFieldValue(uint value)
				=> FieldValue.FromUInt32ArrayValue(value);

			public sealed override void Add(in FieldValue value, int index, ref bool hasMore)
				=> Add(ReadDirect(in value, index, ref hasMore));

			public sealed override void Update(int itemIndex, in FieldValue value, int index, ref bool hasMore)
			{
				if (!value.IsEmpty)
					Write(ReadDirect(in value, index, ref hasMore), itemIndex);
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Maps each key to its storage index in the columns; as a SortedList it also keeps the
		/// keys in sorted order.
		/// </summary>
		private readonly IDictionary<TKey, int> _keyToIndex;
		/// <summary>
		/// Live view of the map's keys in sorted order, so position i is the i-th smallest key, not
		/// the i-th inserted.
		/// </summary>
		private readonly IList<TKey> _keyList;
		/// <summary>
		/// One column per non-excluded field, in field order; slots are replaced in place when an
		/// EmptyColumn gives way to a typed column.
		/// </summary>
		private readonly Column[] _columns;
		/// <summary>
		/// Parallel to _columns: entry c is the original field index that column c was built from.
		/// </summary>
		private readonly int[] _fieldIndices;

		/// <param name="fields"></param>
		/// <param name="excludedKeyFieldIndex"></param>
		/// <param name="maxCount"></param>
		/// <exception cref="ArgumentNullException">
		/// If <paramref name="fields"/> is <c>null</c>.
		/// </exception>
		public DataTable(FieldValue[] fields, int? excludedKeyFieldIndex, int? maxCount)
		{
			ExceptionHelpers.ThrowIfNull(fields, nameof(fields));
			// A null maxCount is checked as 0, so both null and 0 pass and only negative bounds
			// throw.
			ExceptionHelpers.ThrowIfNegative(maxCount ?? 0, nameof(maxCount));

			// The key list serves the purpose of referencing
			// primary keys by their row index.
			_keyToIndex = new SortedList<TKey, int>();
			// The cast holds because SortedList exposes its Keys as an IList; Clear on the map
			// also empties this view.
			_keyList = (IList<TKey>)_keyToIndex.Keys;

			var colsAndIndices = new List<(int, Column)>(fields.Length);
			for (int i = 0; i < fields.Length; ++i)
			{
				// With a null excludedKeyFieldIndex the lifted comparison is never true, so every
				// field gets a column.
				if (i == excludedKeyFieldIndex)
					continue;

				// Each column's type comes from the sample value: an empty field gives an
				// EmptyColumn, and a reset field throws InvalidDataException.
				colsAndIndices.Add((i, GenerateColumnFromField(fields[i], new ColumnSpec(maxCount))));
			}

			// Both arrays are taken from the same list in the same order, keeping column c and its
			// field index paired.
			this._columns = colsAndIndices.Select(x => x.Item2).ToArray();
			this._fieldIndices = colsAndIndices.Select(x => x.Item1).ToArray();

			this.Columns = new DataTableColumns<TKey>(_columns);

			this.MaxCount = maxCount;
		}

		public DataTableColumns<TKey> Columns { get; }
		public int? MaxCount { get; }

		/// <summary>
		/// Gets the number of rows in the table.
		/// </summary>
		public int Count { get; private set; }

		/// <summary>
		/// Gets the row at the given index.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public DataTableRow<TKey> this[int index]
		{
			get
			{
				// Goes from a position in key order to the key, then through the map to where that
				// row's values sit in the columns.
				var key = _keyList[index];
				var keyIndex = _keyToIndex[key];
				return new DataTableRow<TKey>(key, _columns, keyIndex);
			}
		}

		/// <param name="fieldValues"></param>
		/// <param name="keyGenerator"></param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="keyGenerator"/>
		/// </exception>
		public void Add(in ReadOnlySlice<FieldValue> fieldValues, KeyGenerator keyGenerator)
		{
			ExceptionHelpers.ThrowIfNull(keyGenerator, nameof(keyGenerator));
			// The slice must have one entry per column, which excludes the key field; for example
			// 5 fields with the key excluded need a slice of length 4.
			Exceptions.ThrowArgumentExceptionIfDifferent(_columns.Length, fieldValues.Length);

			// When TryRealizeColumns reports true the call ends here, and no key is generated for
			// this slice.
			if (TryRealizeColumns(fieldValues))
				return;

			int fieldIndex = 0;
			bool hasMore;

			do
			{
				// Cleared before each pass so the loop repeats only if the generator or the update
				// sets hasMore again.
				hasMore = false;
				var key = keyGenerator(fieldValues, fieldIndex, ref hasMore);
				// A key already present updates its existing row in place; an unseen key goes to
				// AddNew.
				if (_keyToIndex.TryGetValue(key, out int valueIndex))
					UpdateAt(valueIndex, fieldValues, fieldIndex, ref hasMore);
				else
					AddNew(key, fieldValues, fieldIndex, ref hasMore);
			}
			while (hasMore);
		}

		/// <summary>
		/// Same key loop as Add but without the TryRealizeColumns step, and it routes to WriteAt
		/// and WriteNew.
		/// </summary>
		public void Write(in ReadOnlySlice<FieldValue> values, KeyGenerator keyGenerator)
		{
			ExceptionHelpers.ThrowIfNull(keyGenerator, nameof(keyGenerator));
			Exceptions.ThrowArgumentExceptionIfDifferent(_columns.Length, values.Length);

			int fieldIndex = 0;
			bool hasMore;

			do
			{
				hasMore = false;
				var key = keyGenerator(values, fieldIndex, ref hasMore);
				if (_keyToIndex.TryGetValue(key, out int valueIndex))
					WriteAt(valueIndex, values, fieldIndex, ref hasMore);
				else
					WriteNew(key, values, fieldIndex, ref hasMore);
			}
			while (hasMore);
		}

		public bool TryGetRow(TKey key, out DataTableRow<TKey> row)
		{
			// On a hit, the row carries the key, the shared column array and the storage index; on
			// a miss it is the default row.
			if (_keyToIndex.TryGetValue(key, out int keyIndex))
			{
				row = new DataTableRow<TKey>(key, _columns, keyIndex);
				return true;
			}

			row = default;
			return false;
		}

		/// <summary>
		/// Resets this object to its initial state.
		/// </summary>
		public void Clear()
		{
			// Columns are emptied but keep their types, so a column that already became typed
			// stays typed after Clear.
			foreach (var column in _columns)
				column.Clear();

			_keyToIndex.Clear();
			// The map clear also empties _keyList, so the row count and the key view stay
			// consistent.
			Count = 0;
		}

		/// <summary>
		/// Enumerates in key order through _keyList, bounded by the current Count.
		/// </summary>
		public DataTableRowEnumerator<TKey> GetEnumerator()
			=> new DataTableRowEnumerator<TKey>(_keyList, _columns, Count);

		IEnumerator<DataTableRow<TKey>> IEnumerable<DataTableRow<TKey>>.GetEnumerator()
			=> GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			=> GetEnumerator();

		/// <param name="item"></param>
		/// <returns></returns>
		internal int IndexOf(DataTableRow<TKey> item)
			=> _keyToIndex.TryGetValue(item.Key, out int keyIndex) ? keyIndex : -1;

		/// <summary>
		/// Takes the array slot by reference so that a replacement column is stored back into
		/// _columns; an empty or reset value leaves the slot as it is.
		/// </summary>
		private Column TouchColumn(int columnIndex, in FieldValue fieldValue)
		{
			ref var column = ref _columns[columnIndex];
			if (IsNonEmptyField(fieldValue))
			{
				EnsureNonEmptyColumn(ref column, fieldValue);
			}

			return column;
		}

		private void EnsureNonEmptyColumn(ref Column column, in FieldValue fieldValue)
		{
			// The replacement is prefilled with as many null markers as the placeholder had rows,
			// keeping rows aligned; for example an EmptyColumn of Count 4 becomes a DoubleColumn
			// holding 4 NaN values.
			if (column is EmptyColumn emptyColumn)
				column = GenerateNonEmptyColumnFromField(fieldValue, new ColumnSpec(MaxCount, emptyColumn.Count));
		}

		private static Column GenerateColumnFromField(in FieldValue field, in ColumnSpec spec)
		{
			// An empty sample value cannot fix a column type, so a placeholder counting rows is
			// used instead.
			if (field.IsEmpty)
				return new EmptyColumn(spec);

			// A reset before any value has fixed the column type cannot be represented and is
			// rejected.
			if (field.IsReset)
				ThrowResetFieldNotExpected();

			return GenerateNonEmptyColumnFromField(field, spec);
		}

		private static Column GenerateNonEmptyColumnFromField(in FieldValue field, in ColumnSpec spec)
		{
			if (ColumnUtils.TryMakeColumn(field, spec, out var column))
				return column;

			// Reached for field types that ColumnUtils has no factory for.
			throw new ArgumentException($"Unable to generate column for {field} {nameof(FieldValue)}.");
		}

		/// <summary>
		/// Reset counts as empty here, so it never causes a placeholder column to be made typed.
		/// </summary>
		private static bool IsNonEmptyField(in FieldValue fieldValue)
			=> !fieldValue.IsEmpty && !fieldValue.IsReset;

		private static void ThrowInvalidOperationException(string message = null)
		{
			// "is object" is a null test: a non-null message is used, otherwise the exception gets
			// its default message.
			if (message is object)
				throw new InvalidOperationException(message);
			else
				throw new InvalidOperationException();
		}

		private static void ThrowResetFieldNotExpected()
			=> throw new InvalidDataException("Unable to process Reset for a field before its value was established.");

		static class Exceptions
		{
			/// <summary>
			/// Throws ArgumentException with both lengths when they differ; for example 4 columns
			/// against a slice of 5 reports 4 and 5.
			/// </summary>
			public static void ThrowArgumentExceptionIfDifferent(int expectedLength, int actualLength)
			{
				if (expectedLength != actualLength)
					throw new ArgumentException($"Expected array of length {expectedLength} and got an array of length {actualLength}");
			}

			public static void ThrowIfNotSingleValue(in FieldValue value)
			{
				// Rejects array-valued FieldValues with an ArgumentException.
				if (value.IsArray)
					throw new ArgumentException("Single value expected!");
			}
		}
	}
}
