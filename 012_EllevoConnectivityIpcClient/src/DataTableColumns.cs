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
	}
}
