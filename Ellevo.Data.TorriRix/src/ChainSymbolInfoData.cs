/*
 * Adds a put/call string and a nullable trade session to symbol info data, and converts that
 * session through Helpers when it is read via the ChainSymbolInfo interface.
 */
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	public class ChainSymbolInfoData : SymbolInfoData, ChainSymbolInfo
	{
		public string PutCall { get; set; }

		public TradeSession? TradeSession { get; set; }

		TradingSession? ChainSymbolInfo.TradeSession => Helpers.ToThunderTradeSession(TradeSession);
	}
}
