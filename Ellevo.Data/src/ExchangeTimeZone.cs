using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Describes exchange time zone.
    /// </summary>
    public interface ExchangeTimeZone
    {
        /// <summary>
        /// Time zone info of the exchange.
        /// </summary>
        TimeZoneInfo ExchangeTimeZone { get; }
    }
}
