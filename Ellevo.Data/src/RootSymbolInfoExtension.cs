/*
 * Sort orders for root symbols and for per-exchange root groups, both placing nulls last. Root
 * symbols order by symbol, then by exchange code, both case-insensitively, and then by trading
 * session. A missing session sorts after any present one, and present sessions sort by enum value.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
	public sealed class RootSymbolInfoComparer : IComparer<RootSymbolInfo>
	{
		public static readonly IComparer<RootSymbolInfo> Default = new RootSymbolInfoComparer();

		private static int Compare(TradingSession? x, TradingSession? y)
		{
			if (x != null)
				return !y.HasValue ? -1 : (int)x - (int)y;

			else
				return y == null ? 0 : 1;
		}

		int IComparer<RootSymbolInfo>.Compare(RootSymbolInfo x, RootSymbolInfo y) => Compare(x, y);
		public static int Compare(RootSymbolInfo x, RootSymbolInfo y)
		{
			if (x == null)
				return y != null ? 1 : 0;
			if (y == null)
				return -1;

			var result = string.Compare(x.Symbol, y.Symbol, true);

			if (result == 0)
			{
				result = string.Compare(x.ExchangeCode, y.ExchangeCode, true);

				if (result == 0)
					result = Compare(x.TradeSession, y.TradeSession);
			}

			// Math.Sign normalizes the result to -1, 0 or 1.
			return Math.Sign(result);
		}
	}

	public sealed class PerExchangeRootsComparer : IComparer<PerExchangeRoots>
	{
		public static readonly IComparer<PerExchangeRoots> Default = new PerExchangeRootsComparer();

		public int Compare(PerExchangeRoots x, PerExchangeRoots y)
		{
			if (x == null)
				return y != null ? 1 : 0;

			// Here exchange codes compare case-sensitively with the current culture, unlike the
			// case-insensitive root order.
			return y == null ? -1 : string.Compare(x.ExchangeCode, y.ExchangeCode);
		}
	}
}
