/*
 * Wraps one DataTable<TKey>.Column as a read-only list of FieldValue. Indexing, Count, Contains
 * and IndexOf go straight to the column, and GetEnumerator returns a struct enumerator, so foreach
 * over the wrapper needs no heap allocation.
 */
using QuadeRex.Collections;
using QuadeRex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Connectivity.IpcClient
{
	public readonly struct DataTableColumn<TKey>
		: IReadOnlyListEx<FieldValue>
	{
		readonly DataTable<TKey>.Column _column;

		internal DataTableColumn(DataTable<TKey>.Column column)
		{
			_column = column;
		}

		/// <summary>
		/// Exposed internally so DataTableColumns.IndexOf can find the wrapped column in its array.
		/// </summary>
		internal DataTable<TKey>.Column Column => _column;

		public FieldValue this[int index] => _column[index];

		public int Count => _column.Count;

		public bool Contains(FieldValue item)
		{
			return _column.Contains(item);
		}

		public int IndexOf(FieldValue item)
		{
			return _column.IndexOf(item);
		}

		public DataTableColumnValuesEnumerator<TKey> GetEnumerator() =>
			new DataTableColumnValuesEnumerator<TKey>(_column);

		IEnumerator<FieldValue> IEnumerable<FieldValue>.GetEnumerator() => GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
