/*
 * Connection facet returning volume-at-price data for a symbol and interval as a time series.
 */
namespace Ellevo.Data
{
  public interface VolumeAtPriceFacet : MarketConnection
  {
    Ellevo.Data.TimeSeries GetVolumeAtPrice(SymbolEntity symbol, int interval);
  }
}
