/*
 * Connection facet listing the unit conversions possible for a symbol as a live list.
 */
namespace Ellevo.Data
{
  public interface UnitFacet : MarketConnection
  {
    Ellevo.Data.LiveList<Unit> GetPossibleUnitConversions(string symbol);
  }
}
