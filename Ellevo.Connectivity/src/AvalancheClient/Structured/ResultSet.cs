using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.AvalancheClient.Structured
{
	/// <summary>
	/// A container for a collection of <see cref="ResultRow"/> attained in the body of an <see cref="AvalancheStructuredResponse"/>.
	/// </summary>
	public readonly struct ResultSet : IEnumerable<ResultRow>
	{
		/// <summary>
		/// The default empty result set singleton.
		/// </summary>
		public static readonly ResultSet Empty = new ResultSet( EmptyArray<ResultRow>.Instance );

		private readonly ResultRow[] _rows;

		internal ResultSet( ResultRow[] rows )
		{
			_rows = rows ?? EmptyArray<ResultRow>.Instance;
		}

		internal ResultSet( ResultRow row )
		{
			_rows = new[]
			{
				row,
			};
		}

		internal ResultSet( IEnumerable<ResultRow> rows )
			: this( rows.ToArray() )
		{
		}

		/// <summary>
		/// Gets the number of rows in this result set.
		/// </summary>
		public int Count => _rows.Length;

		/// <summary>
		/// Gets an indexed result row.
		/// </summary>
		/// <value>
		/// An indexed result row.
		/// </value>
		public ResultRow this[int index] => _rows[index];

		#region IEnumerable<ResultRow> Members 

		public IEnumerator<ResultRow> GetEnumerator() => ( (IEnumerable<ResultRow>) _rows ).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => _rows.GetEnumerator();

		#endregion
	}
}
