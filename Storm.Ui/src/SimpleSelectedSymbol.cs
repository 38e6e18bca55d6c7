/*
 * Holds a chosen symbol with settable currency, unit, lead/lag, rollover, precision and option
 * settings, and builds SymbolData from it on request.
 */
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui;

public class SimpleSelectedSymbol : ISelectedSymbol
{
    /// <summary>
    /// Set only by the SymbolData constructor; when it is null, AsSymbolData falls back to Leaf.
    /// </summary>
    private readonly SymbolData? _symbolData;

    public SimpleSelectedSymbol(SymbolData symbolData)
    {
        _symbolData = symbolData;
    }

    public SimpleSelectedSymbol(SymbolTreeLeaf leaf)
    {
        Leaf = leaf;
    }

    public MarketSymbol? Leaf { get; set; }

    public Currency? SelectedCurrency { get; set; }

    public ExchangeRateSource? SelectedCurrencySource { get; set; }

    public Unit? SelectedUnit { get; set; }

    public double? SelectedUnitConversionFactor { get; set; }
    public LeadLagOptions? LeadLag { get; set; }
    public RolloverOptions? Rollover { get; set; }

    public BasicIsoOption EndIsoOption { get; set; }

    public double? SelectedOptionVolatility { get; set; }

    public SymbolPrecision SelectedPrecision { get; set; }

    public SymbolResolutionResult? Search => null;

    public SymbolData AsSymbolData(in QueryContext queryContext)
    {
        // The query context is ignored. If neither stored data nor Leaf is set, dereferencing Leaf
        // throws.
        return _symbolData ?? new SymbolData(Leaf!.Symbol);
    }

    /// <summary>
    /// Forwards to the public method, so interface and direct calls return the same result.
    /// </summary>
    SymbolData ISelectedSymbol.AsSymbolData(in QueryContext queryContext)
    {
        return AsSymbolData(in queryContext);
    }
}
