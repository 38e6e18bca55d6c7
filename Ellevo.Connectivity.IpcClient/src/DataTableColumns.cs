/*
 * Read-only list of a table's columns that keeps the raw column array and builds a new
 * DataTableColumn wrapper on each index access or enumeration step. Wrappers are therefore fresh
 * values rather than stored items.
 */
using QuadeRex.Collections;
using QuadeRex;
using System.Collections;
using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
	public sealed class DataTableColumns<TKey>
		: IReadOnlyListEx<DataTableColumn<TKey>>
	{
		readonly ReadOnlyArray<DataTable<TKey>.Column> _columns;

		internal DataTableColumns(ReadOnlyArray<DataTable<TKey>.Column> columns)
		{
			_columns = columns;
		}

		public DataTableColumnEnumerator<TKey> GetEnumerator() =>
			new DataTableColumnEnumerator<TKey>(_columns);
		IEnumerator<DataTableColumn<TKey>> IEnumerable<DataTableColumn<TKey>>.GetEnumerator() => GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public int Count => _columns.Length;

		public DataTableColumn<TKey> this[int index] => new DataTableColumn<TKey>(_columns[index]);

		/// <summary>
		/// Matches on the wrapped column, so two separate wrappers over the same column count as
		/// the same item, and Contains follows from the same lookup.
		/// </summary>
		public int IndexOf(DataTableColumn<TKey> item) => _columns.IndexOf(item.Column);

		public bool Contains(DataTableColumn<TKey> item) => IndexOf(item) >= 0;
	}
}
