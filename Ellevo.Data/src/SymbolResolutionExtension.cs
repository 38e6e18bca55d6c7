using System;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data.Curve;

namespace Ellevo.Data
{
  /// <summary>
  /// Provides extension methods for performing symbol name resolution <see cref="SymbolResolutionResult">results</see>.
  /// </summary>
  public static class SymbolResolutionExtension
  {
    private const string InvalidSymbolName = "Invalid symbol name.";

    /// <summary>
    /// If the symbol is a <see cref="MultiSymbolEntity"/> then this method resolves all the symbols that the
    /// <see cref="MultiSymbolEntity.Symbols">individual symbol names</see> refer to.
    /// Otherwise it resolves the inner <see cref="SymbolEntity.Expression">Symbol Expression</see>.
    /// </summary>
    /// <param name="marketConnection">Current market connection to use for resolving symbol names.</param>
    /// <param name="symbolEntity"></param>
    /// <returns>A <see cref="SymbolResolutionResult"/> representing the state of the ongoing symbol name resolution.</returns>
    public static SymbolResolutionResult Resolve(this MarketConnection marketConnection, SymbolEntity symbolEntity)
    {
      if (symbolEntity == null)
        throw new ArgumentNullException("symbolEntity");

// ReSharper disable once UseNullPropagation
      if (symbolEntity is MultiSymbolEntity)
        return Resolve(marketConnection, (MultiSymbolEntity) symbolEntity);

      return Resolve(marketConnection, symbolEntity.Expression);
    }

    /// <summary>
    /// Attempts to resolve a symbol name to an instrument.
    /// </summary>
    /// <param name="marketConnection">Current market connection to use for resolving symbol names.</param>
    /// <param name="symbol">Symbol string for equity/future/option/currency pair.</param>
    /// <returns>A <see cref="SymbolResolutionResult"/> representing the state of the ongoing symbol name resolution.</returns>
    public static SymbolResolutionResult Resolve(this MarketConnection marketConnection, string symbol)
    {
      if (marketConnection == null)
        throw new ArgumentNullException("marketConnection");

      if (string.IsNullOrEmpty(symbol))
        return DummyResolutionResult.MakeError(symbol, InvalidSymbolName);
      
      var ssf = marketConnection.AsFacet<SymbolSearchFacet>();

      if (FormulaUtilities.IsInlineFormula(symbol) && ssf != null)
        return new InlineFormulaResolutionResult(ssf, symbol);

      if (FormulaUtilities.IsUserDefinedFormula(symbol))
      {
        var udsf = marketConnection.AsFacet<UserDefinedSymbolsFacet>();
        if (udsf != null)
        {
          var fn = UserDefinedFormulaName.TryParse(symbol)?.Namespace;
          return new UserDefinedFormulaResolutionResult(udsf, symbol, fn);
        }
      }

      var searchResult = ssf?.ExactSymbolSearch(symbol);
// ReSharper disable once UseNullPropagation
      if (searchResult != null)
        return new MyResolutionResult(symbol, searchResult);

      return DummyResolutionResult.MakeDummy(symbol);
    }

    /// <summary>
    /// Resolves all the names of a multi-symbol search result.
    /// </summary>
    /// <param name="marketConnection">Current market connection to use for resolving symbol names.</param>
    /// <param name="entity"></param>
    /// <returns>A <see cref="SymbolResolutionResult"/> representing the state of the ongoing symbol name resolution.</returns>
    public static SymbolResolutionResult Resolve(this MarketConnection marketConnection, MultiSymbolEntity entity)
    {
      if (marketConnection == null)
        throw new ArgumentNullException("marketConnection");
      if (entity == null)
        throw new ArgumentNullException("entity");

      var ssf = marketConnection.AsFacet<SymbolSearchFacet>();
      if (ssf == null)
        return DummyResolutionResult.MakeDummy((string) entity);

      if (entity.Symbols.Any(s => string.IsNullOrEmpty((string) s)))
        return DummyResolutionResult.MakeError(entity.Expression, InvalidSymbolName);

      var resolvers = entity.Symbols
                            .Select(s => new MyResolutionResult(s.Expression, ssf.ExactSymbolSearch(s.Expression)));
      return new MultiSymbolResolutionResult(resolvers);
    }

    /// <summary>
    /// If the symbol is a <see cref="MultiSymbolEntity"/> then this method returns <b>GetDummy(symbolEntity)</b>.
    /// Otherwise it attempts to resolve the inner <see cref="SymbolEntity.Expression">Symbol Expression</see>
    /// to its parent <see cref="RootSymbolType.ForwardCurve">Futures ForwardCurve Root Symbol</see>.
    /// </summary>
    /// <param name="marketConnection">Current market connection to use for resolving symbol names.</param>
    /// <param name="symbolEntity"></param>
    /// <returns>A <see cref="SymbolResolutionResult"/> representing the state of the ongoing symbol name resolution.</returns>
    public static SymbolResolutionResult ResolveFuturesRoot(this MarketConnection marketConnection, SymbolEntity symbolEntity)
    {
      if (symbolEntity == null)
        throw new ArgumentNullException("symbolEntity");

// ReSharper disable once UseNullPropagation
      if (symbolEntity is MultiSymbolEntity)
        return GetDummy(symbolEntity);

      return ResolveFuturesRoot(marketConnection, symbolEntity.Expression);
    }

    /// <summary>
    /// Attempts to resolve a symbol name to a <see cref="RootSymbolType.ForwardCurve">ForwardCurve Root Symbol</see>.
    /// </summary>
    /// <param name="marketConnection">Current market connection to use for resolving symbol names.</param>
    /// <param name="symbol">Symbol string for futures root.</param>
    /// <returns>A <see cref="SymbolResolutionResult"/> representing the state of the ongoing symbol name resolution.</returns>
    public static SymbolResolutionResult ResolveFuturesRoot(this MarketConnection marketConnection, string symbol)
    {
      if (marketConnection == null)
        throw new ArgumentNullException("marketConnection");

      if (string.IsNullOrEmpty(symbol))
        return DummyResolutionResult.MakeError(symbol, InvalidSymbolName);

      var ssf = marketConnection.AsFacet<SymbolSearchFacet>();

      if (FormulaUtilities.IsInlineFormula(symbol) && ssf != null)
        return new InlineFormulaResolutionResult(ssf, symbol);

      if (FormulaUtilities.IsUserDefinedFormula(symbol))
      {
        var udsf = marketConnection.AsFacet<UserDefinedSymbolsFacet>();
        if (udsf != null)
          return new UserDefinedFormulaResolutionResult(udsf, symbol, null);
      }

      var facet = marketConnection.AsFacet<RootSymbolsFacet>();

      var rootInfo = facet?.RootSymbolSearch(symbol, RootSymbolType.ForwardCurve);
      if (rootInfo != null)
      {
        var result = new ForwardCurveRootResolutionResult(symbol, rootInfo);
        var searchResult = ssf?.ExactSymbolSearch(symbol);
        // ReSharper disable once UseNullPropagation
        if (searchResult != null)
          return new CombinedForwardCurveRootResolutionResult(symbol, result, searchResult);
        return result;
      }

      return DummyResolutionResult.MakeDummy(symbol);
    }

    /// <summary>
    /// Creates a dummy symbol names resolution result for a given <see cref="SymbolEntity">symbol entity</see>.
    /// </summary>
    /// <param name="symbolEntity">The <see cref="SymbolEntity">symbol entity</see> to resolve.</param>
    /// <param name="isValidSymbol">If true then then <see cref="MarketSymbol.IsValidSymbol"/> is found to be valid.</param>
    /// <returns>A <see cref="SymbolResolutionResult"/> representing the state of the ongoing symbol name resolution.</returns>
    public static SymbolResolutionResult GetDummy(SymbolEntity symbolEntity, bool isValidSymbol = false)
    {
      if (symbolEntity == null)
        throw new ArgumentNullException("symbolEntity");

      return GetDummy(symbolEntity.Expression, isValidSymbol);
    }

    /// <summary>
    /// Creates a dummy symbol names resolution result for a given <see cref="Symbol"/> string.
    /// </summary>
    /// <param name="symbol">Symbol name to resolve.</param>
    /// <param name="isValidSymbol">If true then then <see cref="MarketSymbol.IsValidSymbol"/> is found to be valid.</param>
    /// <returns>A <see cref="SymbolResolutionResult"/> representing the state of the ongoing symbol name resolution.</returns>
    public static SymbolResolutionResult GetDummy(string symbol, bool isValidSymbol = false)
    {
      if (string.IsNullOrEmpty(symbol))
          return DummyResolutionResult.MakeError(symbol, InvalidSymbolName) ;

      return DummyResolutionResult.MakeDummy(symbol, isValidSymbol);
    }

    private sealed class DummyResolutionResult : SymbolResolutionResult, MarketSymbol, ForCurveBuilder, WithSynchronizationStatus, INotifyPropertyChanged
    {
      public string Symbol { get; }
      public string Description { get; }
      public SynchronizationStatus Status { get; }
      public string ErrorMessage { get; }
      public bool? IsValidSymbol { get; }
      public bool IsUserPermissioned => false;
      public bool IsEditable => false;
      public bool TableSupported => false;
      public bool CurveBuilderViable => false;
      public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;
      event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { } remove { } }

      private DummyResolutionResult(string symbol, string text) 
      {
        Symbol  = symbol;
        Status  = SynchronizationStatus.Error;
        ErrorMessage = text ?? "Symbol name resolution error.";
        IsValidSymbol = false;
      }

      private DummyResolutionResult(string symbol, bool isValidSymbol, SynchronizationStatus? status, string errorMessage)
      {
        Symbol = symbol;
        Description = symbol;
        Status = status ?? SynchronizationStatus.Stable;
        ErrorMessage = errorMessage;
        IsValidSymbol = isValidSymbol;
      }

      public static DummyResolutionResult MakeError(string symbol = null, string errorText = null)
      {
        return new DummyResolutionResult(symbol, errorText);
      }

      public static DummyResolutionResult MakeDummy(string symbol, bool isValidSymbol = false)
      {
        return new DummyResolutionResult(symbol, isValidSymbol, null, null);
      }
    }
  }
}
