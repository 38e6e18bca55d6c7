/*
 * Holds one trade date's closing price and volume, each nullable, and prints its members via
 * ToStructuralString.
 */
using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal struct VolumeAtPrice: IWithTradeDate
    {
        public DateTime? TradeDate { get; set; }
        public double? Close { get; set; }
        public long? Volume { get; set; }

        public override string ToString() => this.ToStructuralString(", ");
    }
}
