using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.AvalancheClient.Structured
{
	/// <summary>
	/// A container for a collection of distinct, immutable <see cref="ResultField"/>s with arbitrary ordering. This holds one form of an <see cref="AvalancheStructuredResponse"/> body.
	/// </summary>
	public readonly struct ResultRow : IEnumerable<ResultField>
	{
		/// <summary>
		/// A default empty result row singleton.
		/// </summary>
		public static readonly ResultRow Empty = new ResultRow( EmptyArray<ResultField>.Instance );

		private readonly ResultField[] _fields;

		internal ResultRow( ResultField[] fields )
		{
			_fields = fields ?? EmptyArray<ResultField>.Instance;
		}

		internal ResultRow( IEnumerable<ResultField> fields )
			: this( fields.ToArray() )
		{
		}

		/// <summary>
		/// Gets the count of fields in this row.
		/// </summary>
		public int Count => _fields.Length;

		/// <summary>
		/// Gets an indexed field.
		/// </summary>
		/// <value>
		/// An indexed field.
		/// </value>
		public ResultField this[int index] => _fields[index];

		#region IEnumerable<ResultField> Members

		public IEnumerator<ResultField> GetEnumerator() => ( (IEnumerable<ResultField>) _fields ).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => _fields.GetEnumerator();

		#endregion
	}
}
