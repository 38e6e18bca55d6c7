using System;
using System.Linq.Expressions;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	internal sealed partial class ExactSymbolSearchService
	{
		/// <summary>
		/// Runs a symbol search request and reads each row into a <see cref="SymbolSearchQueryResult"/>.
		/// </summary>
		internal static IAsyncQueryResult<SymbolSearchQueryResult> InternalExactSymbolSearch(AvalancheRequest<AvalancheKnownFields> request)
		{
			return request.Select(__rowSelector);
		}

		private static readonly Expression<Func<AvalancheKnownFields, SymbolSearchQueryResult>> __rowSelector = row =>
			new SymbolSearchQueryResult(
				row.Symbol, row.Description, row.SecurityType, null, row.ExchangeCode, row.AltExchanges,
				row.TradeSession.HasValue ? ((int)row.TradeSession.Value).ToString() : null,
				row.Currency, row.LotUnits, row.ConversionFactor, row.ExpirationDate, row.DisplayDate,
				null, null, row.Underlier, null, null, null,
				row.TableSupported, row.CurveBuilderViable, row.FidGroup, row.DataSource, row.Frequency);
	}
}
