/*
 * Converts a root symbol to a chain underlier entity, turning a missing session into the default
 * TradingSession, and picks the preferred of two roots.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;

namespace Ellevo.Data
{
	public static class RootSymbolHelpers
	{
		public static ChainUnderlierEntity ToSymbolEntity(RootSymbolInfo root)
		{
			return root != null ? new ChainUnderlierEntity(root.Symbol, ChainUnderlierType.Root, root.TradeSession ?? default, Array.Empty<Parameter>()) : null;
		}

		/// <summary>
		/// A null root loses to a non-null one, and a missing session loses to a present one. With
		/// equal sessions a user-permissioned root wins, x first. Otherwise Day beats any other
		/// session, then x wins if it is Night, else y wins. For example, x Night against y Day
		/// returns y.
		/// </summary>
		public static T PreferDailySession<T>(this T x, T y) where T : RootSymbolInfo
		{
			if (x == null)
				return y;
			if (y == null)
				return x;

			var ySession = y.TradeSession;
			if (ySession != null)
			{
				var xSession = x.TradeSession;
				if (xSession != null)
				{
					if (xSession.Value == ySession.Value)
					{
						// same session, prefer with user permission
						if (x.IsUserPermissioned)
							return x;
						if (y.IsUserPermissioned)
							return y;
					}

					return xSession.Value == TradingSession.Day
						? x
						: (ySession.Value == TradingSession.Day
							? y
							: (xSession.Value == TradingSession.Night ? x : y));
				}
				return y;
			}
			return x;
		}
	}
}
