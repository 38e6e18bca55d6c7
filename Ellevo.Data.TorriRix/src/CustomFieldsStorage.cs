/*
 * Stores time-stamped rows of typed field values: a list of times held beside a column table built
 * from the fields' names and types, with both kept in step by adding or removing the same row
 * positions. Concat builds a new storage whose appended values come first, followed by the times
 * and column data of an existing storage. GetFieldSerializers maps each field to a serializer that
 * reads or writes one cell as text, choosing by the field's underlying type code and falling back
 * to GetMvSerializer for Date, TimeOfDay and AnnualDate. Lookups by time search only the time
 * list, so they rely on times being kept in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
 	public partial class CustomFieldsStorage
	{
		/// <summary>
		/// Capacity must be in 0..int.MaxValue and preallocates both the time list and the table;
		/// zero means no preallocation.
		/// </summary>
		public CustomFieldsStorage (IEnumerable <Field> fields, int capacity = 0)
		{
			QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfNull (fields, "fields");
			QuadeRex.Diagnostics.ExceptionHelpers.ThrowIfOutOfRange(capacity, "capacity", 0, int.MaxValue);

			// A private list copy is kept, while the table columns are built by enumerating fields
			// again, in the same order.
			_fields = fields.ToList ();

			_times = new List<DateTime> (capacity);
			_storage = new TableStorage (
				fields.Select (field => new ColumnInfo (field.Name, field.Type)),
				capacity);
		}

		public int Count => _times.Count;

		public DateTime this [int position] => _times [position];

		/// <summary>
		/// Returns the index of an exact match, or the bitwise complement of the insertion point,
		/// e.g. -3 (~2) when dt falls between positions 1 and 2.
		/// </summary>
		public int BinarySearch(DateTime dt)
		{
			return _times.BinarySearch (dt);
		}

		public int BinarySearch (Func <DateTime, int> implicitComparer)
		{
			return _times.BinarySearch (implicitComparer);
		}

		public IEnumerable<Field> Fields => _fields;
		public int FieldsCount => _fields.Count;

		public static CustomFieldsStorage Concat (
			IEnumerable <FieldValues> values,
			CustomFieldsStorage storage,
			FieldsCollection fields = null)
		{
			// The new storage has the same fields and starts with room for as many rows as the
			// existing one.
			var concatenated = new CustomFieldsStorage (storage._fields, storage._times.Count);		// fields can contain substring of storage._fields

			if (fields != null) {
				foreach (var v in values)
					concatenated.Add (v, fields);
			} else {
				foreach (var v in values)
					concatenated.Add (v);
			}

			// With no new values the original instance itself is returned, not a copy; with an
			// empty original the new instance is returned as is.
			if (concatenated.Count == 0)
				return storage;

			if (storage.Count == 0)
				return concatenated;

			// Capacity is raised once before appending, e.g. 3 new rows plus 5 existing gives 8.
			var newCapacity = concatenated.Count + storage.Count;

			concatenated._times.Capacity = newCapacity;
			concatenated._times.AddRange (storage._times);

			concatenated._storage.SetCapacity (newCapacity);
			storage._storage.CopyTo (concatenated._storage);

			return concatenated;
		}

		public static IEnumerable <StorageFieldSerializer> GetFieldSerializers (IEnumerable <Field> fields, CultureInfo culture)
		{
			return fields.Select (f => GetSerializer (f, culture));
		}

		private static StorageFieldSerializer GetSerializer (Field field, CultureInfo cultureInfo)
		{
			// Nullable field types are unwrapped first, so an int? field gets the Int32
			// serializer.
			var type = Nullable.GetUnderlyingType (field.Type) ?? field.Type;

			switch (Type.GetTypeCode (type))
			{
				case TypeCode.Boolean:
					// Booleans are written as "T" or "F"; ParseBool also accepts the lowercase
					// forms when reading.
					return new TypedStorageFieldSerializer<bool> (field, b => b ? "T" : "F", s => ParseBool (s));

				case TypeCode.Int16:
					return new TypedStorageFieldSerializer <short> (
						field,
						s => s.ToString (cultureInfo),
						s => short.Parse (s, cultureInfo));

				case TypeCode.UInt16:
					return new TypedStorageFieldSerializer <ushort> (
						field,
						us => us.ToString (cultureInfo),
						s => ushort.Parse (s, cultureInfo));

				case TypeCode.Int32:
					return new TypedStorageFieldSerializer <int> (
						field,
						i => i.ToString (cultureInfo),
						s => int.Parse (s, cultureInfo));

				case TypeCode.UInt32:
					return new TypedStorageFieldSerializer <uint> (
						field,
						ui => ui.ToString (cultureInfo),
						s => uint.Parse (s, cultureInfo));

				case TypeCode.Int64:
					return new TypedStorageFieldSerializer <long> (
						field,
						l => l.ToString (cultureInfo),
						s => long.Parse (s, cultureInfo));

				case TypeCode.UInt64:
					return new TypedStorageFieldSerializer <ulong> (
						field,
						ul => ul.ToString (cultureInfo),
						s => ulong.Parse (s, cultureInfo));

				case TypeCode.Single:
					return new TypedStorageFieldSerializer <float> (
						field,
						f => f.ToString (cultureInfo),
						s => float.Parse (s, cultureInfo));

				case TypeCode.Double:
					return new TypedStorageFieldSerializer <double> (
						field,
						d => d.ToString (cultureInfo),
						s => double.Parse (s, cultureInfo));

				case TypeCode.DateTime:
					return new TypedStorageFieldSerializer <DateTime> (
						field,
						dt => dt.ToString ("o", cultureInfo),
						s => DateTime.Parse (s, cultureInfo, DateTimeStyles.RoundtripKind));

				case TypeCode.String:
					return new StringFieldSerializer (field);

				// Any other type code, such as Object for custom structs, is resolved by matching
				// the exact type in GetMvSerializer.
				default:
					return GetMvSerializer (field, type, cultureInfo);
			}
		}

		private sealed class StringFieldSerializer : StorageFieldSerializer
		{
			public StringFieldSerializer (Field field)
			{
				Field = field;
			}

			public Field Field { get; }

			/// <summary>
			/// Text is stored unchanged, so an empty string stays empty here, unlike the typed
			/// serializer, which turns it into null.
			/// </summary>
			public void DeserializeTo (CustomFieldsStorage storage, int index, string serializedValue)
			{
				storage.Set (Field.Name, index, serializedValue);
			}

			public string SerializeFrom (CustomFieldsStorage storage, int index)
			{
				return storage.Get <string> (Field.Name, index);
			}
		}

		internal static StorageFieldSerializer GetMvSerializer (Field field, Type type, CultureInfo cultureInfo)
		{
			// Dates use the culture's short date pattern, so reading must use the same culture
			// that wrote them.
			if (type == typeof (Date)) { return new TypedStorageFieldSerializer <Date> (
				field,
				d => d.ToString ("d", cultureInfo),
				s => Date.Parse (s, cultureInfo));
			}
			if (type == typeof (TimeOfDay)) {
				// TimeOfDay uses a fixed pattern with seven fractional digits, e.g.
				// 09:05:03.1200000, and parsing demands exactly that shape.
				return new TypedStorageFieldSerializer <TimeOfDay> (
					field,
					d => d.AsTimeSpan.ToString ("hh\\:mm\\:ss\\.fffffff", cultureInfo),
					s => TimeOfDay.From (TimeSpan.ParseExact(s, "hh\\:mm\\:ss\\.fffffff", cultureInfo)));
			}
			if (type == typeof (AnnualDate)) { return new TypedStorageFieldSerializer <AnnualDate> (
				field,
				d => d.ToString (cultureInfo),
				s => AnnualDate.Parse (s, cultureInfo)); }

			ExceptionHelpers.ThrowArgument ("Unsupported field type " + type.Name);
			return null;
		}

		private sealed class TypedStorageFieldSerializer <T> : StorageFieldSerializer where T: struct
		{
			public TypedStorageFieldSerializer (
				Field field,
				Func <T, string> serializer,
				Func <string, T> deserializer)
			{
				ExceptionHelpers.ThrowIfNull (serializer, "serializer");
				ExceptionHelpers.ThrowIfNull (deserializer, "deserializer");

				Field		= field;
				_serializer = serializer;
				_deserializer = deserializer;
			}

			public Field Field { get; }

			public void DeserializeTo (CustomFieldsStorage storage, int index, string serializedValue)
			{
				// Null or empty text stores a null T?, which SerializeFrom turns back into an
				// empty string.
				if (String.IsNullOrEmpty (serializedValue))
					storage.Set (Field.Name, index, (T?)null);
				else {
					T? value;
					// Parse failures are rethrown with the field name and row index, keeping the
					// original exception as the inner one.
					try {
						value = (T?)_deserializer (serializedValue);
					}
					catch (Exception ex) {
						var errorMessage = String.Format (
							"Failed to deserialize value for {0}, index={1}",
							Field.Name,
							index);
						throw new StorageFieldSerializationException (errorMessage, ex);
					}
					storage.Set (Field.Name, index, value);
				}
			}

			public string SerializeFrom (CustomFieldsStorage storage, int index)
			{
				// Read as nullable so an unset cell yields String.Empty instead of a default value
				// such as 0.
				var value = storage.Get <T?> (Field.Name, index);
				if (value == null)
					return String.Empty;

				try {
					return _serializer ((T)value);
				}
				catch (Exception ex) {
					var errorMessage = String.Format (
						"Failed to serialize value of {0}, index={1}",
						Field.Name,
						index);
					throw new StorageFieldSerializationException (errorMessage, ex);
				}
			}

			private readonly Func <T, string> _serializer;
			private readonly Func <string, T> _deserializer;
		}

		// Remove range from the storage.
		// If underlying cache cannot dynamically change its size you may need to re-create the series.
		public void RemoveRange (int index, int count)
		{
			// The same range is removed from times and from the table so row positions stay
			// aligned.
			_times.RemoveRange (index, count);
			_storage.RemoveRange (index, count);
		}

		// Increase size of storage and set time at the end N.B. This is bad for performance as
		// it breaks sorting when used to increase size temporarily and then set.
		public void Add (DateTime time)
		{
			// Only the time list grows here; the table gets no row, so column values must be added
			// separately to keep both in step.
			_times.Add (time);
		}

		public void Set (int index, DateTime time)
		{
			_times [index] = time;
		}

		public void Add<T> (string field, T value)
		{
			_storage.Add (field, value);
		}

		public void Set<T> (string field, int index, T value)
		{
			_storage.Set (index, field, value);
		}

		public void Add <T> (int field, T value)
		{
			_storage.Add (field, value);
		}

		public void Set <T> (int field, int index, T value)
		{
			_storage.Set (index, field, value);
		}

		public void Add (FieldValues value, FieldsCollection fields)
		{
			Add (value.Time.Value, value, fields);
		}

		public void Add (FieldValues value)
		{
			Add (value.Time.Value, value);
		}

		internal void Add (DateTime dateTime, FieldValues value)
		{
			// Adds the time and the whole row of values together, keeping both stores the same
			// length.
			_times.Add (dateTime);
			_storage.Add (value);
		}

		public T Get<T> (string field, int index)
		{
			return _storage.Get <T> (index, field);
		}

		public object GetSlow (string field, int index)
		{
			return _storage.GetSlow (index, field);
		}

		public T Get <T> (int field, int index)
		{
			return _storage.Get <T> (index, field);
		}

		internal static bool ParseBool (string s)
		{
			switch (s) {
				case "T":
				case "t": return true;
				case "F":
				case "f": return false;
				// Only "T", "t", "F" and "f" are accepted; anything else, including null, throws a
				// FormatException that shows the input.
				default: throw new FormatException ("Invalid bool format : " + (s ?? "<null>"));
			}
		}

		private readonly List<Field> _fields;
		private readonly List<DateTime> _times;
		private readonly TableStorage _storage;
	}
}
