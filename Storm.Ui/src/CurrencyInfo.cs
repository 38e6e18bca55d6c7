/*
 * Immutable pair of a source and a currency string with value equality, so instances can act as
 * dictionary or set keys: two are equal when both strings match ordinally, and the hash combines
 * the HashCodeUtils hashes of each string.
 */
using System;
using System.Collections.Generic;
using QuadeRex;

namespace Storm.Ui;

internal class CurrencyInfo : IEquatable<CurrencyInfo>
{
	public CurrencyInfo(string source, string currency)
	{
		Source = source;
		Currency = currency;
	}

	public string Currency { get; }

	public string Source { get; }

	public override bool Equals(object? obj)
	{
		return Equals(obj as CurrencyInfo);
	}

	public bool Equals(CurrencyInfo? other)
	{
		return other != null && Source == other.Source && Currency == other.Currency;
	}

	public override int GetHashCode()
	{
		return HashCodeUtils.GetHashCodeSafe(HashCodeUtils.GetHashCodeSafe(Source),
			HashCodeUtils.GetHashCodeSafe(Currency));
	}

	public static bool operator ==(CurrencyInfo? left, CurrencyInfo? right)
	{
		// The default comparer checks for null before calling Equals, so two nulls are equal and a
		// single null is unequal.
		return EqualityComparer<CurrencyInfo>.Default.Equals(left, right);
	}

	public static bool operator !=(CurrencyInfo? left, CurrencyInfo? right)
	{
		return !(left == right);
	}
}
