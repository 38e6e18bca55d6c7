using QuadeRex.Collections;
using QuadeRex.Authentication;

namespace Ellevo.Data
{
    /// <summary>
    /// Description for the root symbol
    /// </summary>
    public interface RootSymbolInfo : MarketSymbol, UserPermissioning, WithFidGroup, WithAltExchanges, WithExchangeCode, WithTableSupported, ForCurveBuilder
    {
        /// <summary>
        /// Exchange name
        /// </summary>
        string ExchangeName { get; }

        /// <summary>
        /// Exchange group
        /// </summary>
        string ExchangeGroup { get; }

        /// <summary>
        /// Trade session name
        /// </summary>
        string TradeSessionName { get; }

        /// <summary>
        /// Trade session
        /// </summary>
        TradingSession? TradeSession { get; }

        /// <summary>
        /// Security type
        /// </summary>
        string SecurityType { get; }

        /// <summary>
        /// Proprietary flag
        /// </summary>
        bool? IsProprietary { get; }

        /// <summary>
        /// Option only flag
        /// </summary>
        bool? IsOptionOnly { get; }

        /// <summary>
        /// Has option chain flag
        /// </summary>
        bool? HasOptionChain { get; }
    }
}
