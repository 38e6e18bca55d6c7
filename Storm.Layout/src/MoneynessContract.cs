/*
 * Pairs a forward curve contract with its option group; instances sort by contract date, then by
 * option expiration date.
 */
using System;
using Ellevo.Data;

namespace Storm.Layout
{
	public class MoneynessContract : IComparable<MoneynessContract>
	{
		public ForwardCurveDate Contract { get; set; }
		public OptionGroupInfo OptionGroup { get; set; }

		public int CompareTo(MoneynessContract other)
		{
			var result1 = Contract.Date.CompareTo(other.Contract.Date);
			// This is read before result1 is checked, so both groups need an ExpirationDate or
			// .Value throws.
			var result2 = OptionGroup.ExpirationDate.Value.CompareTo(other.OptionGroup.ExpirationDate.Value);
			return result1 != 0 ? result1 : result2;
		}
	}
}
