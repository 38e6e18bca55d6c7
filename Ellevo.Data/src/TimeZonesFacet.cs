/*
 * Connection facet giving the time zone table and a symbol's exchange time zone.
 */
namespace Ellevo.Data
{
  public interface TimeZonesFacet : MarketConnection
  {
    Ellevo.Data.TimeZones TimeZones { get; }
    Ellevo.Data.LiveExchangeTimeZone GetExchangeTimeZone(string symbol);
  }
}
