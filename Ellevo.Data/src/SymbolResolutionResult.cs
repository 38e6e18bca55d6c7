/*
 * Market symbol result carrying sync status and a nullable validity flag.
 */
namespace Ellevo.Data
{
  public interface SymbolResolutionResult : MarketSymbol, ForCurveBuilder, WithSynchronizationStatus
  {
    bool? IsValidSymbol { get; }
  }
}
