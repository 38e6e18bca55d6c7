/*
 * Row view over the column-major table: it holds the shared column array and one row index, and
 * reads cell (row, column) as _columns[column][row]. Count is the number of columns, and Key is
 * the row's key as passed in by the enumerator.
 */
using QuadeRex.Collections;
using QuadeRex;
using System.Collections;
using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
	public readonly struct DataTableRow<TKey>
		: IReadOnlyListEx<FieldValue>
	{
		readonly DataTable<TKey>.Column[] _columns;
		readonly int _index;

		internal DataTableRow(TKey key, DataTable<TKey>.Column[] columns, int index)
		{
			Key = key;
			_columns = columns;
			_index = index;
		}

		public FieldValue this[int columnIndex] => _columns[columnIndex][_index];

		public TKey Key { get; }

		public int Count => _columns.Length;

		public bool Contains(FieldValue item)
		{
			// Scans the row's cells from the first column using FieldValue ==, stopping at the
			// first match.
			for (int index = 0; index < _columns.Length; ++index)
				if (_columns[index][_index] == item)
					return true;

			return false;
		}

		public int IndexOf(FieldValue item)
		{
			// Returns the first matching column position or -1; e.g. for cells [a, b, a],
			// searching a gives 0.
			for (int index = 0; index < _columns.Length; ++index)
				if (_columns[index][_index] == item)
					return index;

			return -1;
		}

		public DataTableRowValuesEnumerator<TKey> GetEnumerator() =>
			new DataTableRowValuesEnumerator<TKey>(_columns, _index);

		IEnumerator<FieldValue> IEnumerable<FieldValue>.GetEnumerator() => GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
