/*
 * Defines the short security-type codes and tests strings or quotes against them, ignoring case.
 * The Quote extensions read Fields.SecurityType and pass it to the matching string test; a null
 * quote yields a null type and therefore false.
 */
using System;
using QuadeRex;
using Ellevo.Data.Curve;

namespace Ellevo.Data;

public static class SecurityTypes
{
	/// <summary>
	/// OrdinalIgnoreCase makes "so" match StockOption, and a null type never equals any code, so
	/// every string test returns false for null.
	/// </summary>
	private static readonly StringComparer __defaultComparer = StringComparer.OrdinalIgnoreCase;

	public const string Stock = "S";

	public const string Future = "F";

	public const string StockOption = "SO";

	public const string FutureOption = "FO";

	public const string ISO = "IS";

	public static string GetSecurityType(this Quote quote)
	{
		// Reads the field through the FieldValueReader interface that Quote is cast to.
		return ((FieldValueReader)quote).Get<string>(Fields.SecurityType);
	}

	public static bool IsStock(string securityType)
	{
		return __defaultComparer.Equals(Stock, securityType);
	}

	public static bool IsFuture(string securityType)
	{
		return __defaultComparer.Equals(Future, securityType);
	}

	public static bool IsStockOption(string securityType)
	{
		return __defaultComparer.Equals(StockOption, securityType);
	}

	public static bool IsFutureOption(string securityType)
	{
		return __defaultComparer.Equals(FutureOption, securityType);
	}

	public static bool IsISO(string securityType)
	{
		return __defaultComparer.Equals(ISO, securityType);
	}

	/// <summary>
	/// True for either option code, so "fo" and "SO" give true, while "F" or "S" give false.
	/// </summary>
	public static bool IsOption(string securityType)
	{
		if (!__defaultComparer.Equals(StockOption, securityType))
		{
			return __defaultComparer.Equals(FutureOption, securityType);
		}
		return true;
	}

	public static bool IsStock(this Quote quote)
	{
		// The null-conditional read turns a null quote into a null type, which IsStock rejects.
		return IsStock(quote?.Get<string>(Fields.SecurityType));
	}

	public static bool IsFuture(this Quote quote)
	{
		return IsFuture(quote?.Get<string>(Fields.SecurityType));
	}

	public static bool IsStockOption(this Quote quote)
	{
		return IsStockOption(quote?.Get<string>(Fields.SecurityType));
	}

	public static bool IsFutureOption(this Quote quote)
	{
		return IsFutureOption(quote?.Get<string>(Fields.SecurityType));
	}

	public static bool IsOption(this Quote quote)
	{
		return IsOption(quote?.Get<string>(Fields.SecurityType));
	}

	public static bool IsISO(this Quote quote)
	{
		return IsISO(quote?.Get<string>(Fields.SecurityType));
	}
}
