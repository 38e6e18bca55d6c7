using System.Linq;

using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
	public sealed partial class DataTable<TKey>
	{
		internal sealed partial class EmptyColumn
		{
			public partial struct Enumerator
			{
				public FieldValue Current => FieldValueConstants.Empty;
			}
		}

		/// <summary>
		/// Turns the empty columns that receive their first value into typed ones; true when the row
		/// holds no value at all, so there is nothing to store.
		/// </summary>
		private bool TryRealizeColumns(in ReadOnlySlice<FieldValue> fieldValues)
		{
			var hasValue = false;
			for (int i = 0; i < _columns.Length; ++i)
			{
				TouchColumn(i, fieldValues.Span[i]);
				hasValue |= !fieldValues.Span[i].IsEmpty;
			}

			return !hasValue;
		}

		/// <summary>Updates a row: empty values leave a field as it is, reset values clear it.</summary>
		private void UpdateAt(int rowIndex, in ReadOnlySlice<FieldValue> values, int fieldIndex, ref bool hasMore)
		{
			for (int i = 0; i < _columns.Length; ++i)
				TouchColumn(i, values.Span[i]).Update(rowIndex, values.Span[i], fieldIndex, ref hasMore);
		}

		/// <summary>Overwrites a row: empty values clear a field too.</summary>
		private void WriteAt(int rowIndex, in ReadOnlySlice<FieldValue> values, int fieldIndex, ref bool hasMore)
		{
			for (int i = 0; i < _columns.Length; ++i)
			{
				var value = values.Span[i].IsEmpty ? FieldValueConstants.Reset : values.Span[i];
				TouchColumn(i, value).Update(rowIndex, value, fieldIndex, ref hasMore);
			}
		}

		private void WriteNew(TKey key, in ReadOnlySlice<FieldValue> values, int fieldIndex, ref bool hasMore)
			=> AddNew(key, values, fieldIndex, ref hasMore);

		/// <summary>
		/// Appends a row. At <see cref="MaxCount"/> the columns drop their oldest row, and so does the key index.
		/// </summary>
		private void AddNew(TKey key, in ReadOnlySlice<FieldValue> values, int fieldIndex, ref bool hasMore)
		{
			if (Count == MaxCount)
			{
				var oldest = _keyToIndex.First(pair => pair.Value == 0).Key;
				_keyToIndex.Remove(oldest);
				foreach (var other in _keyList.ToArray())
					_keyToIndex[other]--;
				Count--;
			}

			for (int i = 0; i < _columns.Length; ++i)
				TouchColumn(i, values.Span[i]).Add(values.Span[i], fieldIndex, ref hasMore);

			_keyToIndex.Add(key, Count++);
		}
	}
}
