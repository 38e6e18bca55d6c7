/*
 * Represents a conversion target as a currency code plus an exchange-rate source code, and
 * converts it to and from text of the form CODE:SOURCE. TryParse reads that text, which may be
 * preceded by the "@" prefix. MakeStringRepresentation writes it: RenderToString adds the prefix,
 * while ToString and Serialize leave it out, so TryParse accepts either form.
 */
using System;
using System.Linq;
using System.Text;
using QuadeRex;
using QuadeRex.Text;
using QuadeRex.Reflection;

namespace Ellevo.Data
{
	[Serializable]
	public class TargetCurrency : TypedParameter<string>, IEquatable<TargetCurrency>, ConversionParameter
	{
		private readonly string _currency;
		private readonly string _source;

		public TargetCurrency(string currencyCode, string exchangeRateSourceCode = null)
		{
			_currency = currencyCode;
			// A null source falls back to ExchangeRateSource.DefaultCode, so a currency built
			// without a source carries the default code, and that code is also written out
			// whenever it is not null.
			_source = exchangeRateSourceCode ?? ExchangeRateSource.DefaultCode;
		}	

		private TargetCurrency(Currency currency, ExchangeRateSource exchangeRateSource = null) 
			: this(CodeAndDescHelpers.GetCode(currency, "Argument 'currency' must be a valid reference."),
				  CodeAndDescHelpers.SafeGetCode(exchangeRateSource))
		{
		}

		public static TargetCurrency FromCurrency(Currency currency, ExchangeRateSource exchangeRateSource = null)
		{
			return new TargetCurrency(currency, exchangeRateSource);
		}

		public string Value { get { return _currency; } }

		public string Source { get { return _source; } }

		public bool IsDefaultSource { get { return string.Equals(_source, ExchangeRateSource.DefaultCode); } }

		void Parameter.RenderToString(StringBuilder sb)
		{
			MakeStringRepresentation(sb, PrefixOperator);
		}

		public const string PrefixOperator = "@";
		public const string ExchangeRateSourceSeparator = ":";

		public override string ToString()
		{
			return MakeStringRepresentation().ToString();
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TargetCurrency);
		}

		public bool Equals(TargetCurrency other)
		{
			if (other == null)
				return false;

			// Codes are compared exactly as stored. The constructor does not upper-case them,
			// although rendering does, so two instances can render alike yet differ here.
			return string.Equals(_currency, other._currency) && string.Equals(_source, other._source);
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(_currency, _source);
		}

		public static bool TryParse(string s, out TargetCurrency currency)
		{
			currency = null;

			if (s == null)
				return false;

			// Example: " @ usd:XYZ" loses its leading space and prefix, giving "usd:XYZ". The
			// first three characters become "USD", and the rest must be the separator followed by
			// exactly three characters, here the source "XYZ".
			s = s.TrimStart();

			if (s.StartsWith(PrefixOperator))
				s = s.Substring(PrefixOperator.Length).TrimStart();

			if (s.Length < 3)
				return false;

			var currencyCode = s.Substring(0, 3).ToUpperInvariant();
			string sourceCode = null;

			if (s.Length > 3)
			{
				// Should be a source
				if (!StringExtensions.Equals(ExchangeRateSourceSeparator, s, 3, ExchangeRateSourceSeparator.Length, true))
					return false;

				// This is the length left after the code and the separator. Only a three-character
				// source is accepted, so "USD:" or "USD:AB" fail.
				var exchangeRateSourceLength = s.Length - (ExchangeRateSourceSeparator.Length + 3);
				if (exchangeRateSourceLength != 3)
					return false;

				sourceCode = s.Substring(3 + ExchangeRateSourceSeparator.Length);
			}

			currency = new TargetCurrency(currencyCode, sourceCode);

			return true;
		}

		internal static TargetCurrency Parse(string s, IFormatProvider formatProvider)
		{
			TargetCurrency currency;
			return TryParse(s, out currency) ? currency : null;
		}

		public string Serialize()
		{
			return MakeStringRepresentation().ToString();
		}

		private StringBuilder MakeStringRepresentation(StringBuilder stringBuilder = null, string prefix = null)
		{
			// Capacity is at least 12; with the "@" prefix the sum is 1 + 1 + 6 = 8, so 12 is
			// used.
			var sb = stringBuilder ?? new StringBuilder(Math.Max(12, (prefix?.Length ?? 0) + ExchangeRateSourceSeparator.Length + 6));
			sb.Append(prefix);
			sb.Append(_currency.ToUpperInvariant());
			if (_source != null)
			{
				sb.Append(ExchangeRateSourceSeparator);
				sb.Append(_source);
			}
			return sb;
		}
	}
}
