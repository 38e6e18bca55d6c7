using System;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// One trade: its time, price and size.
    /// </summary>
    internal sealed class TickBar
    {
        public DateTime? Date { get; set; }
        public double? Close { get; set; }
        public long? Volume { get; set; }
    }
}
