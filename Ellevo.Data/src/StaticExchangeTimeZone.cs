/*
 * Wraps one fixed TimeZoneInfo as an ExchangeTimeZone; the constructor rejects null through
 * ExceptionHelpers.ThrowIfNull, and the value never changes afterwards.
 */
using System;

using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public class StaticExchangeTimeZone : ExchangeTimeZone
    {
        public StaticExchangeTimeZone(TimeZoneInfo exchangeTimeZone)
        {
            ExceptionHelpers.ThrowIfNull(exchangeTimeZone, nameof(exchangeTimeZone));

            ExchangeTimeZone = exchangeTimeZone;
        }

        public TimeZoneInfo ExchangeTimeZone { get; }
    }
}
