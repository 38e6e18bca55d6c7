/*
 * Holds a non-empty symbol with optional conversions, an error-ignoring flag and option analytics
 * parameters as an immutable value that compares by all four. ToSymbolData is the central
 * conversion, and both the subscription symbol and the entity are derived from its result.
 */
using System;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm
{
  public class QuoteSymbolData : IEquatable<QuoteSymbolData>
  {
    public QuoteSymbolData(string symbol, Conversions conversions, bool ignoreErrors, OptionAnalyticsParameters pars)
    {
      // Null is rejected before the length check, so reading Length below cannot fail on null; an
      // empty string is rejected separately.
      ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
      if (symbol.Length <= 0)
      {
        ExceptionHelpers.ThrowArgument(nameof(symbol), "Non empty string expected.");
      }
      Symbol = symbol;
      Conversions = conversions;
      IgnoreErrors = ignoreErrors;
      
      OptionAnalyticsParameters = pars;
    }

    public string Symbol { get; }
    public Conversions Conversions { get; }
    public bool IgnoreErrors { get; }
    public OptionAnalyticsParameters OptionAnalyticsParameters { get; }
    public override bool Equals(object obj)
    {
      return ReferenceEquals(this, obj) || obj is QuoteSymbolData other && EqualsInternal(other);
    }

    public bool Equals(QuoteSymbolData other)
    {
      return ReferenceEquals(this, other) || other != null && EqualsInternal(other);
    }

    private bool EqualsInternal(QuoteSymbolData other)
    {
      // The two-argument Equals treats two nulls as equal, so instances with no conversions or
      // parameters still compare equal.
      return Symbol == other.Symbol && Equals(Conversions, other.Conversions) && IgnoreErrors == other.IgnoreErrors
        && Equals(OptionAnalyticsParameters, other.OptionAnalyticsParameters);
    }

    public override int GetHashCode()
    {
      // OptionAnalyticsParameters is left out of the hash; equal instances still hash alike
      // because the hash uses a subset of the compared fields.
      return HashCodeUtils.Combine(Symbol, Conversions, IgnoreErrors);
    }

    public override string ToString()
    {
      return string.Format("{0}(${1})", Symbol, Conversions);
    }

    public SymbolData ToSymbolData()
    {
      // With neither conversions nor parameters, the plain symbol constructor is enough and no
      // builder is needed.
      if (Conversions == null && OptionAnalyticsParameters == null)
      {
        return new SymbolData(Symbol);
      }

      var builder = new SymbolDataBuilder();
      builder.Symbol = Symbol;
      if (Conversions != null)
      {
        // The five conversion fields are copied into a fresh builder, so the result gets its own
        // Conversions instance.
        var cb = new ConversionsBuilder();
        cb.Currency = Conversions.Currency;
        cb.CurrencySource = Conversions.CurrencySource;
        cb.Unit = Conversions.Unit;
        cb.UnitConversionFactor = Conversions.UnitConversionFactor;
        cb.Precision = Conversions.Precision;
        builder.Conversions = new Conversions(cb);
      }
      if (OptionAnalyticsParameters != null)
      {
        // Only Volatility is taken from the parameters, and IgnoreErrors is not passed to the
        // SymbolData at all.
        builder.OptionVolatility = OptionAnalyticsParameters.Volatility;
      }
      return new SymbolData(builder);
    }

    public string GetSubscriptionSymbol()
    {
      return SymbolDataExtender.GetSymbolWithConversionFormula(ToSymbolData());
    }

    public Ellevo.Data.SymbolEntity ToSymbolEntity()
    {
      return ToSymbolData().ToSymbolEntity();
    }
  }
}
