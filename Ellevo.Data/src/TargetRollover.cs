/*
 * Represents a rollover setting that is either a number of days or a rollover symbol, with the
 * other member left null, and converts it to and from text beginning with "Roll ". TryParse first
 * tries the remainder as an integer and only then keeps it as a symbol. MakeStringRepresentation
 * writes the days when present, otherwise the symbol.
 */
using QuadeRex;
using System.Text;
using QuadeRex.Text;
using System;
using System.Globalization;
using System.Linq;

namespace Ellevo.Data
{
	[Serializable]
	public class TargetRollover : TypedParameter<string>, IEquatable<TargetRollover>
	{
		public readonly static string ParameterName = ParameterHelpers.GetName<TargetRollover>();

		private readonly int? _numberOfDays;
		private readonly string _rolloverSymbol;

		public const char RolloverSeparator = ' ';
		public const string Roll = "Roll";

		public TargetRollover(int numberOfDays)
		{
			_numberOfDays = numberOfDays;
			_rolloverSymbol = null;
		}

		public TargetRollover(string rolloverSymbol)
		{
			_numberOfDays = null;
			_rolloverSymbol = rolloverSymbol;
		}

		public TargetRollover(TargetRollover rollover)
		{
			_numberOfDays = rollover.NumberOfDays;
			_rolloverSymbol = rollover.RolloverSymbol;
		}

		public string Value
		{
			get
			{
				// Returns whichever form is set; the days are formatted with the invariant
				// culture.
				return _numberOfDays != null ? _numberOfDays.Value.ToString(CultureInfo.InvariantCulture) : _rolloverSymbol;
			}
		}

		public int? NumberOfDays => _numberOfDays;

		public string RolloverSymbol => _rolloverSymbol;

		void Parameter.RenderToString(StringBuilder sb)
		{
			MakeStringRepresentation(sb);
		}

		public override string ToString()
		{
			return MakeStringRepresentation().ToString();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TargetRollover);
		}

		public bool Equals(TargetRollover other)
		{
			if (other == null)
			{
				return false;
			}
			return _numberOfDays == other._numberOfDays && _rolloverSymbol == other._rolloverSymbol;
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(_numberOfDays, _rolloverSymbol);
		}

		public static bool TryParse(string s, out TargetRollover rollover)
		{
			rollover = null;
			if (s == null)
				return false;

			var numOfDayParts = Roll + RolloverSeparator;
			// The input must begin with "Roll " exactly; a match further along the string, or a
			// missing space, returns false.
			var startsWithRoll = s.IndexOf(numOfDayParts);
			if (startsWithRoll != 0)
				return false;

			var suffix = s.Substring(numOfDayParts.Length);
			int numberOfDays;
			// Integer parsing comes first, so "Roll 5" gives five days and "Roll ABC" gives the
			// symbol "ABC". A symbol made of digits, such as one built from "12", renders as "Roll
			// 12" and reads back as twelve days.
			if(int.TryParse(suffix, NumberStyles.Any, CultureInfo.InvariantCulture, out numberOfDays))
			{
				rollover = new TargetRollover(numberOfDays);
				return true;
			} 
			// An empty remainder, as in "Roll ", is rejected.
			if (!string.IsNullOrEmpty(suffix))
			{
				rollover = new TargetRollover(suffix);
				return true;
			}
			return false;
		}

		internal static TargetRollover Parse(string s, IFormatProvider formatProvider)
		{
			TargetRollover rollover;
			return TryParse(s, out rollover) ? rollover : null;
		}

		public string Serialize()
		{
			return MakeStringRepresentation().ToString();
		}

		private StringBuilder MakeStringRepresentation(StringBuilder stringBuilder = null)
		{
			var sb = stringBuilder ?? new StringBuilder();
			sb.AppendFormat("{0}{1}", Roll, RolloverSeparator);
			if (_numberOfDays.HasValue)
			{
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0}", _numberOfDays.Value);
			}
			else
			{
				sb.Append(_rolloverSymbol);
			}
			return sb;
		}
	}
}
