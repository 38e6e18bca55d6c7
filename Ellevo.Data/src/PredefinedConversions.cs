/*
 * Classifies conversion codes as currencies or units by case-insensitive lookup in two fixed sets,
 * so "@usd" counts as a currency and "@kwh" as a unit.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Ellevo.Data
{
	public static class PredefinedConversions
	{
		static readonly HashSet<string> _currencies = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
		{
			"@USD", "@USC", "@GBP", "@GBC", "@EUR", "@EUC", "@JPY", "@CNY", "@CHF", "@SGD", "@CAD", "@CAC", "@AUD",
			"@NZD", "@MYR", "@HKD", "@KRW", "@THB", "@DKK", "@NOK", "@SEK", "@TWD", "@ZAR", "@BRL", "@MXN"
		};

		static readonly HashSet<string> _units = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
		{
			"@BBL", "@GAL", "@LTR", "@KLTR", "@CM", "@MSCF", "@MT", "@LB", "@TOZ", "@GRM", "@GJ", "@MMB", "@THM",
			"@GWH", "@KWH", "@MWH"
		};

		public static bool IsCurrency(string s)
		{
			// A code found in neither set, or null, makes both methods return false.
			return _currencies.Contains(s);
		}

		public static bool IsUnit(string s)
		{
			return _units.Contains(s);
		}
	}
}
