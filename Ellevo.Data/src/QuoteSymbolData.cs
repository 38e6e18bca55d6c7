/*
 * Pairs a symbol string with optional conversion settings, compares the pair by value, and turns
 * it into a SymbolData. ToSymbolData builds a plain SymbolData when no conversions are set.
 * Otherwise it copies the four conversion fields into a ConversionsBuilder and attaches a newly
 * built Conversions through a SymbolDataBuilder. Equals and GetHashCode both cover the symbol and
 * the conversions, and the hash counts a null part as 0.
 */
using System;

namespace Ellevo.Data;

public class QuoteSymbolData
{
    private const PriceCode _precision = PriceCode.base_millionths;

    private readonly string? _symbol;
    private readonly Conversions? _conversions;

    public QuoteSymbolData(string? symbol, Conversions? conversions)
    {
        _symbol = symbol;
        _conversions = conversions;
    }

    public string? Symbol => _symbol;

    public Conversions? Conversions => _conversions;

    /// <summary>
    /// Any other type falls back to reference equality, which is false for a distinct object.
    /// </summary>
    public override bool Equals(object? obj) => obj is QuoteSymbolData qsData
                                                    ? Equals(qsData)
                                                    : base.Equals(obj);

    public bool Equals(QuoteSymbolData? other) => other is not null
                                                  && _symbol == other._symbol
                                                  && Equals(_conversions, other._conversions);

    public override int GetHashCode() => (_symbol?.GetHashCode() ?? 0) ^ (_conversions is not null ? _conversions.GetHashCode() : 0);

    public SymbolData ToSymbolData()
    {
        // Null Conversions - returns simple SymbolData
        if (_conversions is null)
        {
            return new SymbolData(_symbol);
        }

        var symbolDataBuilder = new SymbolDataBuilder { Symbol = _symbol };
        var convBuilder = new ConversionsBuilder()
                              {
                                  Currency = _conversions.Currency,
                                  CurrencySource = _conversions.CurrencySource,
                                  Unit = _conversions.Unit,
                                  UnitConversionFactor = _conversions.UnitConversionFactor,
                              };

        // A new Conversions is built from the copied fields rather than passing along the stored
        // instance.
        symbolDataBuilder.Conversions = new Conversions(convBuilder);
        return new SymbolData(symbolDataBuilder);
    }
}
