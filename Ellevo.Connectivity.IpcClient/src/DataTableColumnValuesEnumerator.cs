/*
 * Struct enumerator over the values of one column, walking indices 0 to Count-1;
 * DataTableColumn.GetEnumerator creates it.
 */
using QuadeRex.Collections;
using QuadeRex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Connectivity.IpcClient
{
	public struct DataTableColumnValuesEnumerator<TKey>
		: IEnumerator<FieldValue>
	{
		readonly DataTable<TKey>.Column _column;
		int _index;

		internal DataTableColumnValuesEnumerator(DataTable<TKey>.Column column)
		{
			_column = column;
			_index = -1;
		}

		/// <summary>
		/// Reads the column afresh at _index on every access, so it is meaningful only after
		/// MoveNext has returned true.
		/// </summary>
		public FieldValue Current => _column[_index];
		object IEnumerator.Current => Current;
		public bool MoveNext()
		{
			int nextIndex = _index + 1;
			// The unsigned cast turns any negative index into a huge value, so one comparison
			// checks both bounds; e.g. with Count 3, index 2 gives next 3, which fails and leaves
			// _index at 2.
			if ((uint)nextIndex < (uint)_column.Count)
			{
				_index = nextIndex;
				return true;
			}

			return false;
		}
		public void Reset()
		{
			_index = -1;
		}
		#region IDisposable related members

		public void Dispose() { }

		#endregion
	}
}
