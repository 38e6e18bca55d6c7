/*
 * Tree leaf that is a market symbol, raises property change events, and reports IsEditable.
 */
namespace Ellevo.Data
{
  public interface SymbolTreeLeaf : System.ComponentModel.INotifyPropertyChanged, MarketSymbol, UserPermissioning, WithTableSupported, WithNodeAttributes, ForCurveBuilder, WithParentId
  {
    bool IsEditable { get; }
  }
}
