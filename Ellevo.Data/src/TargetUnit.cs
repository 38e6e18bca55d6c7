/*
 * Represents a conversion target as a unit code with an optional conversion factor, and converts
 * it to and from text of the form CODE:FACTOR. TryParse accepts an optional "@" prefix and reads
 * the factor with a number format supplied by the caller, defaulting to the invariant culture.
 * Rendering writes the upper-cased code and the factor. RenderToString adds the prefix, Serialize
 * uses the invariant format, and ToString uses the current culture's format.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using QuadeRex;
using QuadeRex.Text;
using QuadeRex.Reflection;

namespace Ellevo.Data
{
	[Serializable]
	public class TargetUnit : TypedParameter<string>, IEquatable<TargetUnit>, ConversionParameter
	{
		private readonly string _unit;
		private readonly double? _factor;

		public TargetUnit(string unitCode, double? conversionFactor = null)
		{
			_unit = unitCode;
			_factor = conversionFactor;
		}	

		private TargetUnit(Unit unit, double? overridingConversionFactor) 
			: this(CodeAndDescHelpers.GetCode(unit, "Argument 'unit' must be a valid reference."), 
				  overridingConversionFactor)
		{
		}

		public static TargetUnit FromUnit(Unit unit, double? overridingConversionFactor = null)
		{
			// An explicit factor wins over the unit's own ConversionFactor; with neither, the
			// target has no factor.
			double? lhsConversionFactor = overridingConversionFactor ?? unit.ConversionFactor;
			return new TargetUnit(unit, lhsConversionFactor);
		}

		public string Value { get { return _unit; } }

		public double? ConversionFactor { get { return _factor; } }

		void Parameter.RenderToString(StringBuilder sb)
		{
			MakeStringRepresentation(sb, PrefixOperator);
		}

		public const string PrefixOperator = "@";
		public const string ConversionFactorSeparator = ":";

		public override string ToString()
		{
			// The current culture's format can yield text such as "KG:0,5", which TryParse reads
			// correctly only when given a matching provider.
			return MakeStringRepresentation(formatProvider: CultureInfo.CurrentCulture.NumberFormat).ToString();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TargetUnit);
		}

		public bool Equals(TargetUnit other)
		{
			if (other == null)
				return false;

			if (!string.Equals(_unit, other._unit))
				return false;

			// Factors are compared with a tolerance of 1e-9 through EpsilonCompare.
			return EpsilonCompare.Equals(_factor, other._factor, 1e-9);
		}

		public override int GetHashCode()
		{
			// Only the code is hashed, because factors within the tolerance count as equal and
			// would otherwise hash differently.
			return _unit?.GetHashCode() ?? 0;
		}

		public static bool TryParse(string s, out TargetUnit unit, IFormatProvider formatProvider = null)
		{
			unit = null;

			if (s == null)
				return false;

			s = s.TrimStart();
			
			if (s.StartsWith(PrefixOperator))
				s = s.Substring(PrefixOperator.Length).TrimStart();

			if (string.IsNullOrEmpty(s))
				return false;

			// The first colon splits the code from the factor. "@ kg:1,000.5" gives "KG" and
			// 1000.5 under the invariant format, "kg:" and ":2" fail, and a second colon makes the
			// factor unparseable.
			var idx = s.IndexOf(ConversionFactorSeparator);
			var hasFactor = idx >= 0;
			var unitCode = (hasFactor ? s.Substring(0, idx) : s).ToUpperInvariant();
			double? factor = null;

			if (string.IsNullOrEmpty(unitCode))
				return false;

			if (hasFactor)
			{
				double factorNumber;
				if (!double.TryParse(s.Substring(idx + 1),
										 NumberStyles.AllowLeadingWhite |
										 NumberStyles.AllowTrailingWhite |
										 NumberStyles.AllowLeadingSign |
										 NumberStyles.AllowDecimalPoint |
										 NumberStyles.AllowThousands |
										 NumberStyles.AllowExponent,
										 formatProvider ?? CultureInfo.InvariantCulture.NumberFormat,
										 out factorNumber))
					return false;

				factor = factorNumber;
			}

			unit = new TargetUnit(unitCode, factor);

			return true;
		}

		internal static TargetUnit Parse(string s, IFormatProvider formatProvider)
		{
			TargetUnit unit;
			return TryParse(s, out unit, formatProvider) ? unit : null;
		}

		public string Serialize()
		{
			return MakeStringRepresentation().ToString();
		}

		private StringBuilder MakeStringRepresentation(StringBuilder stringBuilder = null, string prefix = null, IFormatProvider formatProvider = null)
		{
			// With the "@" prefix the capacity is max(12, 1 + 1 + 8) = 12.
			var sb = stringBuilder ?? new StringBuilder(Math.Max(12, (prefix?.Length ?? 0) + ConversionFactorSeparator.Length + 8));
			sb.Append(prefix);
			sb.Append(_unit.ToUpperInvariant());
			if (_factor.HasValue)
			{
				sb.Append(ConversionFactorSeparator);
				sb.AppendFormat(formatProvider ?? CultureInfo.InvariantCulture.NumberFormat, "{0}", _factor.Value);
			}
			return sb;
		}
	}
}
