/*
 * Builds asynchronous root-symbol queries on AvalancheQueries and turns each result row into a
 * RootSymbolTreeLeafImpl through one shared projection expression. The optional type and
 * proprietary filters are first converted to integer codes, with 0 sent when a filter is absent.
 * SearchRoots adds a text criterion, and a Treepath criterion when folder ids are given. An empty
 * search string sends it back to GetRoots.
 */
using System;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	internal static class RootQueries
	{
		public static IAsyncQueryResult<RootSymbolTreeLeafImpl> GetRoots(IAvalancheConnection connection, RootSymbolType? rootSymbolType = null, bool? proprietary = null)
		{
			// Both codes are computed before the query is built, so the Where expression compares
			// rows against plain int locals.
			var proprietaryValue = GetProprietaryValue(proprietary);
			var rootSymbolTypeValue = GetRootSymbolTypeParameterValue(rootSymbolType);
			return AvalancheQueries.GetRoots(connection)
				.Where(row => row.RootSymbolType == rootSymbolTypeValue &&
				              row.Proprietary == proprietaryValue)
				.Select(__leafSelector);
		}

		public static IAsyncQueryResult<RootSymbolTreeLeafImpl> GetAllPublicRoots(IAvalancheConnection connection)
		{
			return AvalancheQueries.GetAllPublicRoots(connection).Select(__leafSelector);
		}

		public static IAsyncQueryResult<RootSymbolTreeLeafImpl> GetMyProprietaryRoots(IAvalancheConnection connection)
		{
			return AvalancheQueries.GetMyProprietaryRoots(connection).Select(__leafSelector);
		}

		public static IAsyncQueryResult<RootSymbolTreeLeafImpl> SearchRoots(IAvalancheConnection connection, string searchString, RootSymbolType? rootSymbolType = null, bool? proprietary = null, string selectedFolderIds = null)
		{
			// A null or empty search string drops the text criterion entirely but keeps the same
			// type and proprietary filtering.
			if (string.IsNullOrEmpty(searchString))
			{
				return GetRoots(connection, rootSymbolType, proprietary);
			}
			var proprietaryValue = GetProprietaryValue(proprietary);
			var rootSymbolTypeValue = GetRootSymbolTypeParameterValue(rootSymbolType);
			var request = AvalancheQueries.GetRoots(connection);
			// The Treepath criterion is added only when selectedFolderIds is non-null, so an empty
			// string is still sent as a criterion.
			request = (selectedFolderIds != null) ?
				// Include Treepath in the criteria if the user specific it
				request.Where(row => row.Search == searchString &&
				              row.RootSymbolType == rootSymbolTypeValue &&
				              row.Proprietary == proprietaryValue &&
				              row.Treepath == selectedFolderIds) :
				request.Where(row => row.Search == searchString &&
				              row.RootSymbolType == rootSymbolTypeValue &&
				              row.Proprietary == proprietaryValue);
			return request.Select(__leafSelector);
		}

		internal static int GetProprietaryValue(bool? proprietary)
		{
			if (!proprietary.HasValue)
			{
				return 0; // don't care
			}
			// For example, true gives +1 and false gives -1, matching the leaf selector, which
			// treats Proprietary > 0 as proprietary.
			return proprietary.Value ? +1 : -1;
		}

		internal static int GetRootSymbolTypeParameterValue(RootSymbolType? rootSymbolType)
		{
			// don't care
			int rootSymbolTypeValue = 0;
			// Futures maps to 1 and Options to 2. Null or any other enum value stays 0.
			if (rootSymbolType == RootSymbolType.Futures)
			{
				rootSymbolTypeValue = 1;
			}
			else if (rootSymbolType == RootSymbolType.Options)
			{
				rootSymbolTypeValue = 2;
			}
			return rootSymbolTypeValue;
		}

		/// <summary>
		/// Shared by every query here. A comma-separated AltExchanges value such as "A,B" becomes a
		/// two-element array, and a null value stays null.
		/// </summary>
		private static readonly System.Linq.Expressions.Expression<Func<AvalancheKnownFields, RootSymbolTreeLeafImpl>> __leafSelector = row => new RootSymbolTreeLeafImpl(new RootSymbolInfoData
		{
			Symbol = row.Symbol,
			Description = row.Description,
			ExchangeCode = row.ExchangeCode,
			ExchangeName = row.ExchangeDescription,
			ExchangeGroup = row.ExchangeGroup,
			SecurityType = row.SecurityType,
			TradeSessionInternal = row.TradeSession,
			TradeSessionName = row.TradeSessionName,
			IsProprietary = row.Proprietary > 0,
			IsUserPermissioned = row.UserPermissioned,
			AltExchanges = row.AltExchanges != null ? row.AltExchanges.Split(',') : null
		});
	}
}
