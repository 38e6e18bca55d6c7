/*
 * Holds an ISO option either as a named ISOType or as a numeric range with From and To, and
 * converts it to and from text. Parsing is handed to ISOParams.Make, and a null result makes
 * TryParse fail. A Range result builds the range form, and any other type builds the named form.
 * Rendering writes a range as "from-to" and any other type as its display name.
 */
using QuadeRex;
using QuadeRex.Reflection;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using QuadeRex.Text;

namespace Ellevo.Data
{
	[Serializable]
	public class TargetIsoOptions : TypedParameter<string>, IEquatable<TargetIsoOptions>
	{
		public readonly static string ParameterName = ParameterHelpers.GetName<TargetIsoOptions>();

		private readonly ISOType _type;
		private readonly int _from;
		private readonly int _to;

		private const string All = "All";
		private const string Peak = "Peak";
		private const string OffPeak = "Off-Peak";

		/// <summary>
		/// From and To stay zero here, so two named options are equal exactly when their types
		/// match.
		/// </summary>
		public TargetIsoOptions(ISOType type)
		{
			_type = type;
		}

		public TargetIsoOptions(int from, int to)
		{
			_type = ISOType.Range;
			_from = from;
			_to = to;
		}

		/// <summary>
		/// Copies all three fields; a null argument throws NullReferenceException on the first
		/// property read.
		/// </summary>
		public TargetIsoOptions(TargetIsoOptions isoOptions)
		{
			_type = isoOptions.Type;
			_from = isoOptions.From;
			_to = isoOptions.To;
		}

		public string Value
		{
			get { return _type.ToString(); }
		}

		public ISOType Type => _type;

		public int From => _from;

		public int To => _to;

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
			return Equals(obj as TargetIsoOptions);
		}

		public bool Equals(TargetIsoOptions other)
		{
			return other is object && _type == other._type && _from == other._from && _to == other._to;
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(_type, _from, _to);
		}

		public static bool TryParse(string s, out TargetIsoOptions isoOptions)
		{
			if (string.IsNullOrEmpty(s))
			{
				isoOptions = null;
				return false;
			}
			var isoParams = ISOParams.Make(s);
			if (isoParams is null)
			{
				isoOptions = null;
				return false;
			}
			if (isoParams.IsoType == ISOType.Range)
			{
				isoOptions = new TargetIsoOptions(isoParams.From, isoParams.To);
			}
			else
			{
				isoOptions = new TargetIsoOptions(isoParams.IsoType);
			}

			return true;
		}

		internal static TargetIsoOptions Parse(string s, IFormatProvider formatProvider)
		{
			TargetIsoOptions isoOptions;
			return TryParse(s, out isoOptions) ? isoOptions : null;
		}

		public string Serialize()
		{
			return MakeStringRepresentation().ToString();
		}

		private StringBuilder MakeStringRepresentation(StringBuilder stringBuilder = null)
		{
			var sb = stringBuilder ?? new StringBuilder();
			if (_type == ISOType.Range)
			{
				// The invariant culture fixes the number format regardless of the current culture;
				// From 7 and To 22 give "7-22".
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0}-{1}", _from, _to);
			}
			else
			{
				// A type without a display name yields the empty default and is rejected with
				// ArgumentException, so ToString and Serialize throw for such a type.
				var s = _type.ToDisplayName(String.Empty);
				if (string.IsNullOrEmpty(s))
				{
					throw new ArgumentException("Invalid ISOType");
				}
				sb.Append(s);
			}
			return sb;
		}
	}
}
