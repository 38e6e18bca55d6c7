using System;
using System.Collections.Generic;
using System.Linq;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// One row of a query made of <see cref="CustomField"/>s: its time key, then the string fields
    /// and the other fields, each counted from 0 in the order the fields were asked for.
    /// </summary>
    public readonly struct FieldValues
    {
        public delegate object SlowReader(in FieldValues values);

        private readonly FieldValue[] _values;
        private readonly string[] _strings;

        public FieldValues(int valueFieldCount, int referenceFieldCount, DateTime? time)
        {
            _values = valueFieldCount == 0 ? Array.Empty<FieldValue>() : new FieldValue[valueFieldCount];
            _strings = referenceFieldCount == 0 ? Array.Empty<string>() : new string[referenceFieldCount];
            Time = time;
        }

        private FieldValues(FieldValue[] values, string[] strings, DateTime? time)
        {
            _values = values;
            _strings = strings;
            Time = time;
        }

        public DateTime? Time { get; }

        /// <summary>
        /// The same row under another time key (the field values are shared, not copied).
        /// </summary>
        public FieldValues ReplaceTime(DateTime? time) => new FieldValues(_values, _strings, time);

        public int ValueCount => _values?.Length ?? 0;

        public int StringCount => _strings?.Length ?? 0;

        public void Set(int index, string value) => _strings[index] = value;
        public void Set(int index, double? value) => _values[index] = value.HasValue ? new FieldValue(value.Value) : FieldValueConstants.Empty;
        public void Set(int index, int? value) => _values[index] = value.HasValue ? new FieldValue(value.Value) : FieldValueConstants.Empty;
        public void Set(int index, DateTime? value) => _values[index] = value.HasValue ? new FieldValue(value.Value) : FieldValueConstants.Empty;
        public void Set(int index, TimeOfDay? value) => _values[index] = value.HasValue ? new FieldValue(value.Value) : FieldValueConstants.Empty;

        /// <summary>
        /// The field at <paramref name="index"/> read as <typeparamref name="T"/>; strings are counted
        /// apart from the other fields.
        /// </summary>
        public T Get<T>(int index)
        {
            if (typeof(T) == typeof(string))
                return (T)(object)_strings[index];
            return FieldValueReadHandlerGenerator<T>.GeneratedReader(in _values[index]);
        }

        public object GetSlow(int index, Type type)
        {
            if (type == typeof(string))
                return _strings[index];
            if (!FieldValueExtractor.TryGetDirectAccess(type, out var reader))
                return _values[index].ToObject();
            return reader.Invoke(_values[index], null);
        }

        public static SlowReader GetSlowReader(Type type, int index)
            => (in FieldValues values) => values.GetSlow(index, type);

        /// <summary>
        /// Reads the middle of two fields (such as bid and ask), or the one that has a value.
        /// </summary>
        public static SlowReader GetMidPointSlowReader(Type type, int minIndex, int maxIndex)
            => (in FieldValues values) =>
            {
                var min = values._values[minIndex].ToDouble();
                var max = values._values[maxIndex].ToDouble();
                double? mid = min.HasValue && max.HasValue ? (min + max) / 2 : min ?? max;
                return mid.HasValue && type != typeof(double?) && type != typeof(double)
                    ? Convert.ChangeType(mid.Value, Nullable.GetUnderlyingType(type) ?? type)
                    : mid;
            };

        public static SlowReader GetDummyReader() => (in FieldValues values) => null;

        /// <summary>
        /// The first field of each row, in row order, as one vector of <paramref name="type"/>.
        /// </summary>
        public static FieldValue Pivot(IReadOnlyList<FieldValues> rows, FieldType type)
        {
            T[] Column<T>(Func<FieldValues, T> read) => rows.Select(read).ToArray();
            var hasMore = false;

            switch (type)
            {
                case FieldType.String:
                case FieldType.StringArray:
                    return FieldValue.FromArray(Column(r => r._strings[0]));
                case FieldType.Int16:
                case FieldType.Int16Array:
                    return FieldValue.FromArray(Column(r => r._values[0].ToInt16Direct(0, ref hasMore)));
                case FieldType.Integer:
                case FieldType.IntArray:
                    return FieldValue.FromArray(Column(r => r._values[0].ToIntDirect(0, ref hasMore)));
                case FieldType.UInt32:
                case FieldType.UInt32Array:
                    return FieldValue.FromArray(Column(r => r._values[0].ToUInt32Direct(0, ref hasMore)));
                case FieldType.Int64:
                case FieldType.Int64Array:
                    return FieldValue.FromArray(Column(r => r._values[0].ToInt64Direct(0, ref hasMore)));
                case FieldType.DateTime:
                case FieldType.DateTimeArray:
                    return FieldValue.FromArray(Column(r => r._values[0].ToDateTimeDirect(0, ref hasMore)));
                default:
                    return FieldValue.FromArray(Column(r => r._values[0].ToDoubleDirect(0, ref hasMore)));
            }
        }
    }
}
