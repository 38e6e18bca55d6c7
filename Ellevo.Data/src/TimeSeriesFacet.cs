/*
 * Connection facet returning a time series for a symbol at a given aggregation.
 */
namespace Ellevo.Data
{
  public interface TimeSeriesFacet : MarketConnection
  {
    Ellevo.Data.TimeSeries GetTimeSeries(SymbolEntity symbol, Ellevo.Data.Aggregation aggregation);
  }
}
