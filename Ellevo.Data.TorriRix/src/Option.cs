/*
 * Plain data holders for option lookups: a mutable option group record with optional dates, and
 * two immutable pairs tying a symbol to an expiration date or to a trading session.
 */
using System;

namespace Ellevo.Data.TorriRix
{
    public class OptionGroupInfoImpl : OptionGroupInfo, OptionGroupKey
    {
        public string Underlier { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? DisplayDate { get; set; }
        public string GroupName { get; set; }
    }

    /// <summary>
    /// Immutable once built; a default instance has a null symbol and DateTime.MinValue as its
    /// date.
    /// </summary>
    public struct Expiration
    {
        public readonly string Symbol;
        public readonly DateTime ExpirationDate;

        public Expiration(string symbol, DateTime expirationDate)
        {
            Symbol = symbol;
            ExpirationDate = expirationDate;
        }
    }

    public struct SymbolRootInfo
    {
        public readonly string Symbol;
        public readonly TradingSession TradingSession;

        public SymbolRootInfo(string symbol, TradingSession tradingSession)
        {
            Symbol = symbol;
            TradingSession = tradingSession;
        }
    }
}
