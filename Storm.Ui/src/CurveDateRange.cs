/*
 * Holds a named range between two curve dates. The DateTime constructor wraps each end in an
 * ExactDate, and ToString shows only the name.
 */
using System;
using QuadeRex;

namespace Storm.Ui
{
	public class CurveDateRange
	{
		public string Name { get; }
		public Storm.Layout.ICurveDate From { get; }
		public Storm.Layout.ICurveDate To { get; }

		public CurveDateRange(string name,DateTime from,DateTime to)
			: this(name,new Storm.Layout.ExactDate(){Date = from},new Storm.Layout.ExactDate(){Date = to}){}
		public CurveDateRange(string name, Storm.Layout.ICurveDate from,Storm.Layout.ICurveDate to)
		{
			Name = name;
			From = from;
			To = to;
		}

		public override bool Equals(object obj)
		{
			// From and To are typed as an interface, so == compares them by reference, not by
			// value.
			return obj is CurveDateRange dateRange
				   && Name == dateRange.Name
				   && From == dateRange.From
				   && To == dateRange.To;
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(Name.GetHashCode(), From.GetHashCode(), To.GetHashCode());
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
