namespace Ellevo.Data
{
  public interface SymbolTreeLeaf : MarketSymbol, UserPermissioning, WithTableSupported, WithNodeAttributes, ForCurveBuilder, WithParentId
  {
    bool IsEditable { get; }
  }
}
