/*
 * Compares fixed-point prices after converting them to double, with a tolerance of 1e-9 when no
 * epsilon is given.
 */
using System;
using QuadeRex;

namespace Ellevo.Data
{
	public static class PriceHelpers
	{
		public static bool EpsilonEquals(this FixedPoint price, FixedPoint other, double? epsilon = null)
		{
			return EpsilonCompare.Equals(price.AsDouble(), other.AsDouble(), epsilon ?? 1e-9);
		}

		public static int EpsilonCompareTo(this FixedPoint price, FixedPoint other, double? epsilon = null)
		{
			return EpsilonCompare.Compare(price.AsDouble(), other.AsDouble(), epsilon ?? 1e-9);
		}
	}
}
