using System;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	internal partial class LiveDataHubSymbolChainSymbolsImpl
	{
		/// <summary>
		/// The contracts of a data hub chain that expire on the date, of the security type and exchange given.
		/// </summary>
		private static IAsyncQueryResult<ChainSymbolInfoData> GetChain(IAvalancheConnection connection, string symbol, DateTime expirationDate, string securityType, string exchangeCode)
		{
			return AvalancheQueries.GetChain(connection)
				.Where(row => row.Symbol == symbol && row.ExpirationDate == expirationDate && row.SecurityType == securityType)
				.WhereIf(exchangeCode != null, row => row.ExchangeCode == exchangeCode)
				.Select(row => new ChainSymbolInfoData
				{
					Symbol = row.Symbol,
					Description = row.Description,
					SecurityType = row.SecurityType,
					ExchangeCode = row.ExchangeCode,
					ExchangeCurrency = row.Currency,
					LotUnit = row.LotUnits,
					ConversionFactor = row.ConversionFactor,
					Underlier = row.Underlier,
					FidGroup = row.FidGroup,
					ExpirationDate = (Date?)row.ExpirationDate,
					DisplayDate = (Date?)row.DisplayDate,
					NodeAttributes = NodeAttributeProviders.SymbolAttributes
				});
		}
	}
}
