using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
	public partial struct DataTableColumnEnumerator<TKey>
		: IEnumerator<DataTableColumn<TKey>>
	{
		public DataTableColumn<TKey> Current =>
			(uint)_index < (uint)_columns.Length ? new DataTableColumn<TKey>(_columns[_index]) : default;

		public bool MoveNext()
		{
			if (_index < _columns.Length)
				_index++;
			return _index < _columns.Length;
		}
	}
}
