/*
 * Represents a data-filling setting, a frequency paired with a fill type, and converts it to and
 * from text such as "Fill 5fwd". Two lookup tables map each enum value to its code.
 * MakeStringRepresentation writes "Fill", a space, the frequency code and the fill-type code, and
 * TryParse reverses this by searching the same tables by value. RenderToString, ToString and
 * Serialize all produce the same text.
 */
using QuadeRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuadeRex.Text;

namespace Ellevo.Data
{
	[Serializable]
	public class TargetDataFilling : TypedParameter<string>, IEquatable<TargetDataFilling>
	{
		private readonly DataFillingFrequency _frequency;
		private readonly DataFillingFillType _fillType;

		private const char DataFillingSeparator = ' ';

		private const string Fill = "Fill";
		/// <summary>
		/// Each frequency code is one character, which TryParse relies on when it splits off the
		/// first character of the second part.
		/// </summary>
		private readonly static Dictionary<DataFillingFrequency, string> _frequencies = 
			new Dictionary<DataFillingFrequency, string>
		{
			{ DataFillingFrequency.Business, "5" },
			{ DataFillingFrequency.SixDay,  "6" },
			{ DataFillingFrequency.Daily,  "7" }
		};

		/// <summary>
		/// After the frequency character is removed, what remains must match one of these codes
		/// exactly.
		/// </summary>
		private readonly static Dictionary<DataFillingFillType, string> _fillTypes
			= new Dictionary<DataFillingFillType, string>
		{
			{ DataFillingFillType.FillForward, "fwd" },
			{ DataFillingFillType.FillBackward, "bkw" },
			{ DataFillingFillType.Average, "avg" },
			{ DataFillingFillType.Interpolate, "int" }
		};

		public TargetDataFilling(DataFillingFrequency frequency, DataFillingFillType fillType)
		{
			_frequency = frequency;
			_fillType = fillType;
		}

		public static TargetDataFilling FromDataFilling(DataFilling dataFilling)
		{
			return new TargetDataFilling(dataFilling.Frequency, dataFilling.FillType);
		}

		/// <summary>
		/// Value exposes only the fill type's enum name, not the frequency.
		/// </summary>
		public string Value { get { return _fillType.ToString(); }}

		public DataFillingFrequency Frequency => _frequency;

		public DataFillingFillType FillType => _fillType;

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
			return Equals(obj as TargetDataFilling);
		}

		public bool Equals(TargetDataFilling other)
		{
			return other is object && _frequency == other._frequency && _fillType == other._fillType;
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(_frequency, _fillType);
		}

		public static bool TryParse(string s, out TargetDataFilling dataFilling)
		{
			dataFilling = null;
			if (s == null)
				return false;

			// Example: "Fill 7avg" splits into "Fill" and "7avg", and "7" and "avg" are looked up
			// back to Daily and Average. Any extra space gives more than two parts and the parse
			// fails. "Fill" is matched case-sensitively.
			var parts = s.Split(DataFillingSeparator);
			if (parts.Length == 2 && parts[0].Equals(Fill))
			{
				var length = parts[1].Length;
				if (length > 1)
				{
					var frequencyParam = parts[1].Substring(0, 1);
					var fillTypeParam = parts[1].Substring(1);

					var frequencyParams = _frequencies.Where(pair => frequencyParam == pair.Value).Select(pair => pair.Key);
					var fillTypeParams = _fillTypes.Where(pair => fillTypeParam == pair.Value).Select(pair => pair.Key);

					if ((frequencyParams.Any()) && (fillTypeParams.Any())) {
						dataFilling = new TargetDataFilling(frequencyParams.First(), fillTypeParams.First());
						return true;
					}
				}
			}
			return false;
		}

		internal static TargetDataFilling Parse(string s, IFormatProvider formatProvider)
		{
			TargetDataFilling dataFilling;
			return TryParse(s, out dataFilling) ? dataFilling : null;
		}

		public string Serialize()
		{
			return MakeStringRepresentation().ToString();
		}

		private StringBuilder MakeStringRepresentation(StringBuilder stringBuilder = null)
		{
			var sb = stringBuilder ?? new StringBuilder();
			sb.Append(Fill);
			sb.Append(DataFillingSeparator);
			// Indexing the tables throws KeyNotFoundException for an enum value missing from them,
			// such as one passed to the public constructor.
			sb.Append(_frequencies[_frequency]);
			sb.Append(_fillTypes[_fillType]);
			return sb;
		}
	}
}
