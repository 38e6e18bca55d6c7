namespace Ellevo.Data
{
  // Unlike MarketSymbol.Symbol this cannot be a structured name 
  // containing family name prefix in the form of <SomeFamily>.myCustomSymbol
  // This means that this is always a simple symbol/formula name, like myCustomSymbol
  // without any more specific namespace within the curve builder universe.
  // Useful for curve builder specific functions that reference symbols based
  // on (System.Guid + Symbol) tuple.
  public interface WithOriginalId
  {
    string OriginalId { get; }
  }
}
