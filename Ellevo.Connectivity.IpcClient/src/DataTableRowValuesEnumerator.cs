/*
 * Enumerates one row's cells across the columns, caching each value in _current during MoveNext so
 * that Current is a plain field read.
 */
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
	public struct DataTableRowValuesEnumerator<TKey>
		: IEnumerator<FieldValue>
	{
		readonly DataTable<TKey>.Column[] _columns;
		readonly int _rowIndex;
		int _columnIndex;
		FieldValue _current;

		internal DataTableRowValuesEnumerator(
			DataTable<TKey>.Column[] columns,
			int rowIndex)
		{
			_columns = columns;
			_rowIndex = rowIndex;
			_columnIndex = -1;
			_current = default;
		}

		public FieldValue Current => _current;
		object IEnumerator.Current => _current;
		public bool MoveNext()
		{
			int nextIndex = _columnIndex + 1;
			// The bound is the column count; the row index stays fixed for the whole walk.
			if ((uint)nextIndex < (uint)_columns.Length)
			{
				_columnIndex = nextIndex;
				_current = _columns[_columnIndex][_rowIndex];
				return true;
			}

			// After the last column, Current reverts to default, while _columnIndex stays at the
			// last column, so a further MoveNext also returns false.
			_current = default;
			return false;
		}
		public void Reset()
		{
			_columnIndex = -1;
		}
		#region IDisposable related members

		public void Dispose() { }

		#endregion
	}
}
