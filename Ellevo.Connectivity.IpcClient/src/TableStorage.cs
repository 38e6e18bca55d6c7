using System;
using System.Collections.Generic;
using System.Linq;

using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A table kept column by column: values are added to one column at a time, so a row is
    /// complete once every column has received its value.
    /// </summary>
    public sealed class TableStorage
    {
        private readonly ColumnInfo[] _columns;
        private readonly Dictionary<string, int> _indexByName;
        private readonly List<object>[] _values;

        public TableStorage(IEnumerable<ColumnInfo> columns, int capacity = 0)
            : this(columns, null, capacity)
        {
        }

        public TableStorage(IEnumerable<ColumnInfo> columns, ReadOnlyMap<string, object> metadata, int capacity = 0)
        {
            _columns = (columns ?? throw new ArgumentNullException(nameof(columns))).ToArray();
            _indexByName = new Dictionary<string, int>();
            for (var i = 0; i < _columns.Length; i++)
                _indexByName[_columns[i].Name] = i;
            _values = _columns.Select(_ => new List<object>(capacity)).ToArray();
            Metadata = metadata;
        }

        public ReadOnlyArray<ColumnInfo> Columns => _columns.ToReadOnlyArray();

        public ReadOnlyMap<string, object> Metadata { get; }

        /// <summary>Number of complete rows.</summary>
        public int Count => _values.Length == 0 ? 0 : _values.Min(column => column.Count);

        public int IndexOf(string columnName) => _indexByName.TryGetValue(columnName, out var index) ? index : -1;

        private int ColumnIndex(string columnName)
            => _indexByName.TryGetValue(columnName ?? throw new ArgumentNullException(nameof(columnName)), out var index)
                ? index
                : throw new KeyNotFoundException($"No column '{columnName}'.");

        public void Add<T>(string columnName, T value) => Add(ColumnIndex(columnName), value);

        public void Add<T>(int column, T value) => _values[column].Add(value);

        /// <summary>
        /// Adds a row: each string column takes the next string of <paramref name="row"/>, each other
        /// column its next value.
        /// </summary>
        public void Add(FieldValues row)
        {
            int strings = 0, values = 0;
            for (var i = 0; i < _columns.Length; i++)
            {
                var column = _columns[i];
                _values[i].Add(column.Type == typeof(string)
                    ? row.Get<string>(strings++)
                    : row.GetSlow(values++, column.Type));
            }
        }

        public void Set<T>(int row, string columnName, T value) => Set(row, ColumnIndex(columnName), value);

        public void Set<T>(int row, int column, T value) => _values[column][row] = value;

        public object GetSlow(int row, int column) => _values[column][row];

        public object GetSlow(int row, string columnName) => GetSlow(row, ColumnIndex(columnName));

        public T Get<T>(int row, string columnName) => Get<T>(row, ColumnIndex(columnName));

        public T Get<T>(int row, int column)
        {
            var value = _values[column][row];
            if (value is T typed)
                return typed;
            if (value == null)
                return default;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type);
        }

        public void RemoveRange(int index, int count)
        {
            foreach (var column in _values)
                column.RemoveRange(index, Math.Min(count, column.Count - index));
        }

        public void SetCapacity(int capacity)
        {
            foreach (var column in _values)
                column.Capacity = Math.Max(capacity, column.Count);
        }

        /// <summary>Appends the rows of this table to <paramref name="other"/>, column by column of the same name.</summary>
        public void CopyTo(TableStorage other)
        {
            for (var i = 0; i < _columns.Length; i++)
            {
                var target = other.IndexOf(_columns[i].Name);
                if (target >= 0)
                    other._values[target].AddRange(_values[i]);
            }
        }
    }
}
