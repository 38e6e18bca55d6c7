/*
 * Represents a lead or lag shift as a period type and a signed count, and converts it to and from
 * text such as "Lag 3d" or "Lead 2w". The sign of the count carries the direction: positive means
 * Lag and negative means Lead. TryParse turns the word into a sign and multiplies it into the
 * parsed count. MakeStringRepresentation picks the word from the sign, then writes the absolute
 * count followed by the period code.
 */
using QuadeRex;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuadeRex.Text;

namespace Ellevo.Data
{
	[Serializable]
	public class TargetLeadLag : TypedParameter<string>, IEquatable<TargetLeadLag>
	{
		public readonly static string ParameterName = ParameterHelpers.GetName<TargetLeadLag>();

		private readonly LeadLagType _type;
		private readonly int _periods;

		public const char LeadLagSeparator = ' ';

		private const string Lag = "Lag";
		private const string Lead = "Lead";
		/// <summary>
		/// Period codes are one character. TryParse takes the last character of the second part as
		/// the code and everything before it as the count.
		/// </summary>
		private readonly static Dictionary<LeadLagType, string> _leadLagTypes = new Dictionary<LeadLagType, string>
		{
			{ LeadLagType.CalendarDays, "d" },
			{ LeadLagType.QuotedDays, "q" },
			{ LeadLagType.Weeks, "w" }
		};

		public TargetLeadLag(LeadLagType type, int periods)
		{
			_type = type;
			_periods = periods;
		}

		public static TargetLeadLag FromLeadLag(LeadLagOptions leadLag)
		{
			return new TargetLeadLag(leadLag.Type, leadLag.Periods);
		}

		public string Value { get { return _type.ToString(); }}

		public LeadLagType Type => _type;

		public int Periods => _periods;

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
			return Equals(obj as TargetLeadLag);
		}

		public bool Equals(TargetLeadLag other)
		{
			return other is object && _type == other._type && _periods == other._periods;
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(_type, _periods);
		}

		public static bool TryParse(string s, out TargetLeadLag leadLag)
		{
			leadLag = null;

			if (s == null)
				return false;

			var parts = s.Split(LeadLagSeparator);

			if (parts.Length == 2)
			{
				// The sign stays 0 when the first word is neither "Lag" nor "Lead" (matched
				// case-sensitively), and the input is then rejected.
				var sign = 0;
				if (parts[0].Equals(Lag))
					sign = 1;
				else if (parts[0].Equals(Lead))
					sign = -1;
				if (sign != 0)
				{
					var length = parts[1].Length;
					if (length > 1)
					{
						var periodsParam = parts[1].Substring(0, length-1);
						var leadLagTypeParam = parts[1].Substring(length-1);

						int periods;
						// NumberStyles.Any lets the count carry its own sign: "Lag -2d" yields -2
						// and renders back as "Lead 2d". A zero count is rejected.
						if (int.TryParse(periodsParam, NumberStyles.Any, CultureInfo.InvariantCulture, out periods) && periods != 0)
						{
							foreach (KeyValuePair<LeadLagType, string> pair in _leadLagTypes)
							{
								if (leadLagTypeParam == pair.Value)
								{
									leadLag = new TargetLeadLag(pair.Key, sign * periods);
									return true;
								}
							}
						}
					}
				}
			}

			return false;
		}

		internal static TargetLeadLag Parse(string s, IFormatProvider formatProvider)
		{
			TargetLeadLag leadLag;
			return TryParse(s, out leadLag) ? leadLag : null;
		}

		public string Serialize()
		{
			return MakeStringRepresentation().ToString();
		}

		private StringBuilder MakeStringRepresentation(StringBuilder stringBuilder = null)
		{
			var sb = stringBuilder ?? new StringBuilder();
			// The test is strictly greater than zero, so a count of 0 passed to the constructor
			// renders with "Lead".
			sb.Append(_periods > 0 ? Lag : Lead);
			sb.Append(LeadLagSeparator);
			sb.Append(Math.Abs(_periods).ToString(CultureInfo.InvariantCulture));
			sb.Append(_leadLagTypes[_type]);
			return sb;
		}
	}
}
