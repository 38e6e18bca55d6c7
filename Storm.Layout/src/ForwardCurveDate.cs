/*
 * Names one forward curve contract and its date; comparison looks at Date alone, ignoring the
 * contract name and month.
 */
using System;

namespace Storm.Layout
{
	public class ForwardCurveDate : IComparable<ForwardCurveDate>
	{
		public DateTime Date { get; set; }

		public string ContractName { get; set; }

		public string ContractMonth { get; set; }

		/// <summary>
		/// Explicit implementation, so it is reachable only through the interface; a null other
		/// throws.
		/// </summary>
		int IComparable<ForwardCurveDate>.CompareTo(ForwardCurveDate other)
		{
			return Date.CompareTo(other.Date);
		}
	}
}
