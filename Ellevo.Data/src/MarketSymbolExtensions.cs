using System;
using System.ComponentModel;
using QuadeRex.Text;
using Ellevo.Data.Curve;

namespace Ellevo.Data
{
  /// <summary>
  /// Provides convenient extension members for use with instances of <see cref="MarketSymbol"/>.
  /// </summary>
  public static class MarketSymbolExtensions
  {
    /// <summary>
    /// Returns a value indicating whether the name of the market symbol is valid.
    /// </summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns><c>True</c> if the symbol name is valid, otherwise <c>false</c>.</returns>
    /// <remarks>
    /// There are several ways a market symbol may hold an invalid name. For example, the value of the <see cref="MarketSymbol.Symbol"/>
    /// property may be null or empty. Moreover, other sources in a system can provide dummy implementations of the <see cref="MarketSymbol"/> instance
    /// that may be invalid as well.
    /// </remarks>
    public static bool IsValidSymbolName(this MarketSymbol symbol)
    {
      return !string.IsNullOrEmpty(symbol?.Symbol);
    }

    /// <summary>Gets the time zone of the market symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.TimeZone"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static TimeZoneInfo TryGetTimeZone(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.TimeZone;
    }

    /// <summary>Gets the curve period of the market symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.CurvePeriod"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static CurveNodePeriod TryGetCurvePeriod(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.CurvePeriod;
    }

    /// <summary>Gets the exchange code of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.ExchangeCode"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static string TryGetExchanges(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.ExchangeCode;
    }

    /// <summary>Gets the lot unit of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.LotUnit"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static string TryGetLotUnit(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.LotUnit;
    }

    /// <summary>Gets the description of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.Description"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static string TryGetDescription(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.Description;
    }

    /// <summary>Gets the security type of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.SecurityType"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static string TryGetSecurityType(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.SecurityType;
    }


    /// <summary>Gets the curve builder viability of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.CurveBuilderViable"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>false</c>.</returns>
    public static bool TryGetIsCurveBuilderViable(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.CurveBuilderViable ?? false;
    }

    /// <summary>Gets the exchange currency of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.ExchangeCurrency"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static string TryGetExchangeCurrency(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.ExchangeCurrency;
    }

    /// <summary>Gets the option root of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.OptionRoot"/> if it is not <see cref="string.Empty"/> and <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static string TryGetOptionRoot(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.OptionRoot.NullIfEmpty();
    }

    /// <summary>Gets the underlier of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.Underlier"/> if it is not <see cref="string.Empty"/> and <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static string TryGetUnderlier(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.Underlier.NullIfEmpty();
    }

    /// <summary>Gets the FID group of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="WithFidGroup.FidGroup"/> if <paramref name="symbol"/> is an instance <see cref="WithFidGroup"/>, or <c>null</c>.</returns>
    public static string TryGetFidGroup(this MarketSymbol symbol)
    {
      return (symbol as WithFidGroup)?.FidGroup;
    }

    /// <summary>Gets the conversion factor of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.ConversionFactor"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static double? TryGetConversionFactor(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.ConversionFactor;
    }

    /// <summary>Gets the strike price of the symbol.</summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <returns>The value of <see cref="MarketSymbolInfo.StrikePrice"/> if <paramref name="symbol"/> is an instance of <see cref="MarketSymbolInfo"/>, or <c>null</c>.</returns>
    public static double? TryGetStrikePrice(this MarketSymbol symbol)
    {
      return (symbol as MarketSymbolInfo)?.StrikePrice;
    }

    private static SymbolEntity ToSymbolEntity(string symbolName)
    {
      if (string.IsNullOrEmpty(symbolName))
        return null;

      if (FormulaUtilities.IsInlineFormula(symbolName))
        return new FormulaEntity(symbolName);

      return new SingleSymbolEntity(symbolName);
    }

    /// <summary>
    /// Converts a given <see cref="MarketSymbol"/> to <see cref="SymbolEntity"/>.
    /// </summary>
    /// <param name="symbol">An instance of <see cref="MarketSymbol"/>.</param>
    /// <remarks>
    /// This method tries to create a <see cref="FormulaEntity"/> if the formula is found to be an inline formula, otherwise
    /// it creates a <see cref="SingleSymbolEntity"/>.
    /// </remarks>
    /// <returns>An instance of <see cref="SymbolEntity"/>.</returns>
    public static SymbolEntity ToSymbolEntity(this MarketSymbol symbol)
    {
      return ToSymbolEntity(symbol?.Symbol);
    }

    /// <summary>
    /// Adds a callback that listens to <see cref="INotifyPropertyChanged.PropertyChanged"/> event.
    /// </summary>
    /// <param name="symbol">The target <see cref="MarketSymbol"/>.</param>
    /// <param name="callback">The callback <see cref="PropertyChangedEventHandler"/> to add to the event.</param>
    /// <returns>
    /// <c>true</c> if the callback added successfully, otherwise <c>false</c>.
    /// </returns>
    /// <remarks>
    /// If the current <see cref="MarketSymbol"/> instance does not implement <see cref="INotifyPropertyChanged"/>, this method does nothing and returns false.
    /// </remarks>
    /// <seealso cref="TryRemovePropertyChangedCallback(MarketSymbol, PropertyChangedEventHandler)"/>
    public static bool TryAddPropertyChangedCallback(this MarketSymbol symbol, PropertyChangedEventHandler callback)
    {
// ReSharper disable once UseNullPropagation
      if (symbol is INotifyPropertyChanged notifyObj)
      {
        notifyObj.PropertyChanged += callback;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Removes a callback that listens to <see cref="INotifyPropertyChanged.PropertyChanged"/> event.
    /// </summary>
    /// <param name="symbol">The target <see cref="MarketSymbol"/>.</param>
    /// <param name="callback">The callback <see cref="PropertyChangedEventHandler"/> to remove from the event.</param>
    /// <returns>
    /// <c>true</c> if the callback removed successfully, otherwise <c>false</c>.
    /// </returns>
    /// <remarks>
    /// If the current <see cref="MarketSymbol"/> instance does not implement <see cref="INotifyPropertyChanged"/>, this method does nothing and returns false.
    /// </remarks>
    /// <seealso cref="TryAddPropertyChangedCallback(MarketSymbol, PropertyChangedEventHandler)"/>
    public static bool TryRemovePropertyChangedCallback(this MarketSymbol symbol, PropertyChangedEventHandler callback)
    {
// ReSharper disable once UseNullPropagation
      if (symbol is INotifyPropertyChanged notifyObj)
      {
        notifyObj.PropertyChanged -= callback;
        return true;
      }
      return false;
    }
  }
}
