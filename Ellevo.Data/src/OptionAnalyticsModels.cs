/*
 * Lists option pricing model codes as string constants with display names. Codes are looked up
 * case-insensitively in a read-only collection gathered from this class's own public static
 * members.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using QuadeRex.Reflection;
using System.Reflection;
using QuadeRex;

namespace Ellevo.Data
{
	public static class OptionAnalyticsModels
	{
		[DisplayNameEx("Black-Scholes", "Black-Scholes model")]
		public const string BlackScholes = "bs";
		[DisplayNameEx("Black", "Black model")]
		public const string Black = "bl";
		[DisplayNameEx("Binomial", "Cox-Ross-Rubinstein model")]
		public const string Binomial = "bin";
		[DisplayNameEx("Whaley", "Barone-Adesi-Whaley quadratic approximation model")]
		public const string Whaley = "baw";

		/// <summary>
		/// Built once from the public fields and properties of this type that MemberValueExtractor
		/// returns, and searched by both methods below.
		/// </summary>
		public static readonly ReadOnlyCollection<NamedValue<string>> Values = new List<NamedValue<string>>(
			MemberValueExtractor.GetStaticMemberNamedValues<string>(typeof(OptionAnalyticsModels),
				BindingFlags.Public, MemberTypes.Property | MemberTypes.Field)).AsReadOnly();

		public static bool IsValidModel(string model)
		{
			if (string.IsNullOrEmpty(model)) return false;
			var comparer = StringComparer.OrdinalIgnoreCase;
			foreach (var value in Values)
			{
				if (comparer.Equals(value.Value, model)) return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the matching entry with its display name. Null, empty or unknown codes give
		/// null, and "BS" finds "bs".
		/// </summary>
		public static NamedValue<string>? TryGetModelDescription(string model)
		{
			if (string.IsNullOrEmpty(model)) return null;
			foreach (var value in Values)
			{
				if (string.Equals(value.Value, model, StringComparison.OrdinalIgnoreCase)) return value;
			}
			return null;
		}
	}
}
