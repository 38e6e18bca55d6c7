/*
 * Enumerates DataTableColumn wrappers over a read-only array of a table's columns.
 */
using QuadeRex.Collections;
using QuadeRex;
using System.Collections;
using System.Collections.Generic;
using System;

namespace Ellevo.Connectivity.IpcClient
{
	public partial struct DataTableColumnEnumerator<TKey>
		: IEnumerator<DataTableColumn<TKey>>
	{
		readonly ReadOnlyArray<DataTable<TKey>.Column> _columns;
		int _index;

		internal DataTableColumnEnumerator(ReadOnlyArray<DataTable<TKey>.Column> columns)
		{
			_columns = columns;
			// -1 marks the position before the first column, and Reset restores it, so enumeration
			// can restart from the beginning.
			_index = -1;
		}

		object IEnumerator.Current => Current;
		public void Reset()
		{
			_index = -1;
		}
		#region IDisposable related members

		public void Dispose() { }

		#endregion
	}

}
