/*
 * Recognizes local symbol names and adds or strips their leading "!" prefix.
 */
using System;

namespace Ellevo.Data
{
	public static class LocalSymbolsUtilities
	{
		public const string LocalSymbolPrefix = "!";
		public static bool IsLocalSymbol(this SymbolEntity symbol)
		{
			return IsLocalSymbol(symbol?.Expression);
		}

		public static bool IsLocalSymbol(string symbol)
		{
			// Only the "!" test is case-sensitive. The other prefixes match in any case, so
			// "#dg.X" counts as local, while null or empty never does.
			return !string.IsNullOrEmpty(symbol) && (symbol.StartsWith(LocalSymbolPrefix)
				|| symbol.StartsWith("#DG.", StringComparison.OrdinalIgnoreCase)
				|| symbol.StartsWith("#GDM.", StringComparison.OrdinalIgnoreCase)
				|| symbol.StartsWith("#CH.", StringComparison.OrdinalIgnoreCase)
				|| symbol.StartsWith("EH.", StringComparison.OrdinalIgnoreCase));
		}
	
		/// <summary>
		/// Trims first, so "  !ABC " becomes "ABC". Only one leading "!" is removed, and null
		/// passes through unchanged.
		/// </summary>
		public static string EnsureNonDecoratedSymbolName(string s)
		{
			if (s != null)
			{
				s = s.Trim();
				if (s.StartsWith(LocalSymbolPrefix)) s = s.Substring(1);
			}
			return s;
		}

		/// <summary>
		/// Trims, then prefixes once, so both "ABC" and "!ABC" give "!ABC".
		/// </summary>
		public static string EnsureDecoratedSymbolName(string s)
		{
			if (s != null)
			{
				s = s.Trim();
				if (!s.StartsWith(LocalSymbolPrefix)) s = LocalSymbolPrefix + s;
			}
			return s;
		}
	}
}
