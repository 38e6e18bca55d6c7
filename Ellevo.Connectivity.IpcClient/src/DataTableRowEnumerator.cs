/*
 * Walks rows 0 to count-1, building a DataTableRow for each step from the key at that position and
 * the shared column array.
 */
using QuadeRex.Collections;
using QuadeRex;
using System.Collections;
using System.Collections.Generic;
using System;

namespace Ellevo.Connectivity.IpcClient
{
	public struct DataTableRowEnumerator<TKey>
		: IEnumerator<DataTableRow<TKey>>
	{
		readonly IList<TKey> _keyList;
		readonly DataTable<TKey>.Column[] _columns;
		/// <summary>
		/// Row count comes from the caller rather than from _keyList or the columns;
		/// _keyList[_index] is read for every index below it.
		/// </summary>
		readonly int _count;

		int _index;

		internal DataTableRowEnumerator(
			IList<TKey> keyList,
			DataTable<TKey>.Column[] columns,
			int count)
		{
			_keyList = keyList;
			_columns = columns;
			_count = count;
			_index = -1;
			Current = default;
		}

		public DataTableRow<TKey> Current { get; private set; }
		object IEnumerator.Current => Current;

		public bool MoveNext()
		{
			int nextIndex = _index + 1;
			if ((uint)nextIndex < (uint)_count)
			{
				_index = nextIndex;
				Current = new DataTableRow<TKey>(_keyList[_index], _columns, _index);
				return true;
			}

			// Parks _index at _count and clears Current, so calls after the end keep returning
			// false and Current holds no stale row; e.g. with count 2, the third call sets _index
			// to 2.
			_index = _count;
			Current = default;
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
