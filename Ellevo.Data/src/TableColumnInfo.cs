using System;
using QuadeRex;

namespace Ellevo.Data
{
	/// <summary>
	/// Provides read only access to single LiveTable column details.
	/// </summary>
	public readonly struct TableColumnInfo
	{
		/// <summary>
		/// This property designates read-only index for column info in columns collection.
		/// </summary>
		public int Index { get; }
		/// <summary>
		///  This property returns column name.
		/// </summary>
		public string Name { get; }
		/// <summary>
		///  This property returns column data type.
		/// </summary>
		public Type DataType { get; }
		/// <summary>
		/// This property returns column numeric precision if one exists, else null.
		/// </summary>
		public int? Precision { get; }
		/// <summary>
		/// This property returns column key value if one exists, else null.
		/// </summary>
		public int? Key { get; }
		/// <summary>
		/// This property returns column kind.
		/// </summary>
		public TableColumnKind Kind { get; }
		/// <summary>
		/// This property indicates if the column have been created as index.
		/// </summary>
		public bool IsIndex { get; }
		
		/// <summary>
		/// This constructor is used to create the read-only <see cref="TableColumnInfo"/> instance. 
		/// <para>NOTE: This constructor is for internal usage only.</para>
		/// </summary>
		/// <param name="index">This argument specifies a column index.</param>
		/// <param name="name">This argument specifies a column name.</param>
		/// <param name="dataType">This argument specifies a column data type.</param>
		/// <param name="precision">This argument specifies a column numeric precision.</param>
		/// <param name="key">This argument specifies a column key.</param>
		/// <param name="kind">This argument specifies a column kind.</param>
		/// <param name="isIndex">This argument indicates if the column have been created as index.</param>
		public TableColumnInfo(int index, string name, Type dataType, int? precision, int? key, TableColumnKind kind, bool isIndex)
		{
			Index = index;
			Name = name;
			DataType = dataType;
			Precision = precision;
			Key = key;
			Kind = kind;
			IsIndex = key.HasValue || isIndex;
		}
	}
}
