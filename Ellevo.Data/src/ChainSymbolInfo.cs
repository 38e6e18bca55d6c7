namespace Ellevo.Data
{
    /// <summary>
    /// Chain symbol information.
    /// </summary>
    public interface ChainSymbolInfo : MarketSymbolInfo
    {
        /// <summary>
        /// Trading session.
        /// </summary>
        TradingSession? TradeSession { get; }

        /// <summary>
        /// &quot;C&quot; or &quot;P&quot;. 
        /// Only valid within GetChain feature and only when PS=&quot;CP&quot; has been requested.
        /// </summary>
        string PutCall { get; }
    }
}
