using System;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
  /// <summary>
  /// Represents a skeleton interface for <see cref="MarketSymbol">symbol objects</see> that support exchange codes.
  /// </summary>
  /// <seealso cref="WithAltExchanges"/>
  public interface WithExchangeCode
  {
    /// <summary>
    /// The alphabetical exchange code of a symbol or <c>null</c> if not available.
    /// </summary>
    string ExchangeCode { get; }
  }

  /// <summary>
  /// Helper methods for <see cref="WithExchangeCode"/> interface.
  /// </summary>
  public static class WithExchangeCodeHelpers
  {
    private static bool GetIsExchangePermissioned(this WithExchangeCode symbol, LiveMap<string, Exchange> enabledExchanges)
    {
      if (enabledExchanges == null) 
        return true;
      if (symbol.ExchangeCode != null && enabledExchanges.ContainsKey(symbol.ExchangeCode)) 
        return true;
// ReSharper disable once PossibleNullReferenceException
      return symbol is WithAltExchanges altExchanges && (altExchanges.AltExchanges?.Any(exchangeCode => exchangeCode != null && enabledExchanges.ContainsKey(exchangeCode)) ?? false);
    }

    /// <summary>
    /// <para>Returns whether or not a <see cref="MarketSymbol"/> honours user-permissions, and subsequently
    /// whether or not it is an authorized user for that item.</para>
    /// </summary>
    /// <param name="symbol">T<see cref="MarketSymbol"/> object.</param>
    /// <param name="enabledExchanges">A readonly map between exchange names and <see cref="Exchange"/> instances.</param>
    /// <returns>True if the user has permission for a <see cref="MarketSymbol"/>, otherwise False.</returns>
    public static bool GetIsUserPermissioned(this MarketSymbol symbol, LiveMap<string, Exchange> enabledExchanges)
    {
      if (symbol == null)
        throw new ArgumentNullException(nameof(symbol));

      //Check for custom datasource symbol
      if (LocalSymbolsUtilities.IsLocalSymbol(symbol.Symbol))
        return true;

      //If not Custom Datasource symbol and not exchange enabled
      if (symbol is WithExchangeCode withExchangeCode)
      {
        var exchangeCode = withExchangeCode.ExchangeCode;
        if (exchangeCode != null && enabledExchanges.ContainsKey(exchangeCode)) 
          return true;
// ReSharper disable once PossibleNullReferenceException
        return withExchangeCode is WithAltExchanges altExchanges && (altExchanges.AltExchanges?.Any(code => code != null && enabledExchanges.ContainsKey(code)) ?? false);
      }

// ReSharper disable once PossibleNullReferenceException
      if (symbol is WithAltExchanges altExchanges2)
      {
        var altExchanges = altExchanges2.AltExchanges;
        return altExchanges != null && altExchanges.Any(exchangeCode => exchangeCode != null && enabledExchanges.ContainsKey(exchangeCode));
      }
      else
        return true;
    }

    /// <summary>
    /// Compares if two instances of <see cref="WithExchangeCode"/> hold the same exchange code and exchanges (if any).
    /// </summary>
    /// <param name="x">First instance of <see cref="WithExchangeCode"/>.</param>
    /// <param name="y">Second instance of <see cref="WithExchangeCode"/>.</param>
    /// <returns>
    /// <c>true</c> if both <paramref name="x"/> and <paramref name="y"/> are null or already equal, otherwise <c>false</c>.
    /// </returns>
    public static bool Equals(WithExchangeCode x, WithExchangeCode y)
    {
      if (x == null)
        return y == null;
      if (y == null)
        return false;

      if ((!string.Equals(x.ExchangeCode, y.ExchangeCode)))
        return false;

      return EqualAltExchanges(x as WithAltExchanges, y as WithAltExchanges);
    }

    /// <summary>
    /// Compares if two instances of <see cref="WithAltExchanges"/> hold the same exchanges.
    /// </summary>
    /// <param name="x">First instance of <see cref="WithAltExchanges"/>.</param>
    /// <param name="y">Second instance of <see cref="WithAltExchanges"/>.</param>
    /// <remarks>
    /// Both <paramref name="x"/> and <paramref name="y"/> will also be considered as equal if they hold <c>null</c> or one or both of
    /// their exchanges are empty.
    /// </remarks>
    /// <returns>
    /// <c>true</c> if both <paramref name="x"/> and <paramref name="y"/> are null or already equal, otherwise <c>false</c>.
    /// </returns>
    public static bool EqualAltExchanges(WithAltExchanges x, WithAltExchanges y)
    {
      var xx = (x?.AltExchanges)?.ToList().NullIfEmpty();
      var yy = (y?.AltExchanges)?.ToList().NullIfEmpty();
      if (xx == null)
        return yy == null;
      if (yy == null)
        return false;
      return xx.SequenceEqual(yy);
    }
  }
}
