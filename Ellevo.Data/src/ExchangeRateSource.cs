using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Data
{
    /// <summary>
    /// Represents an exchange rate source.
    /// </summary>
    public class ExchangeRateSource : IWithCode, IWithDescription
    {
        private readonly string _code;
        private readonly string _description;
        private readonly List<Currency> _currencies = new List<Currency> ();
        
        /// <summary>
        /// <see cref="ExchangeRateSource"/> representing <see cref="Quote"/> were not converted.
        /// </summary>
        public static ExchangeRateSource NoConversion = new ExchangeRateSource ("#N/A", "No conversion", new string[0], new string[0]);

        /// <summary>
        /// <see cref="ExchangeRateSource"/> representing the <see cref="Quote"/> exchange data that were not specified.
        /// </summary>
        public static ExchangeRateSource NotSpecified = new ExchangeRateSource ();

        /// <summary>
        /// The code of the default exchange rate source.
        /// </summary>
        public static string DefaultCode = "USF";

        private ExchangeRateSource()
        {
            _description = "Not specified";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExchangeRateSource"/> class.
        /// </summary>
        /// <param name="code">
        /// The exchange rate code.
        /// </param>
        /// <param name="description">
        /// The exchange rate description.
        /// </param>
        /// <param name="currencyCodes">
        /// The currency codes.
        /// </param>
        /// <param name="currencyDescriptions">
        /// The currency descriptions.
        /// </param>
        public ExchangeRateSource(string code, string description, string[] currencyCodes, string[] currencyDescriptions)
        {
            _code = code;
            _description = description;

            for (var i = 0; i < currencyCodes.Length; i++)
                _currencies.Add(new Currency(currencyCodes[i], currencyDescriptions[i]));
        }

        /// <summary>
        /// Gets the value that identifies the exchange rate provider.
        /// </summary>
        public string Code => _code;

        /// <summary>
        /// Gets the human readable description of the exchange rate provider.
        /// </summary>
        public string Description => _description;

        /// <summary>
        /// Gets an enumeration of currencies provided by the exchange rate provider.
        /// </summary>
        public IEnumerable<Currency> Currencies => _currencies;

        /// <summary>
        /// Checks if the specified currency is supported by current <see cref="ExchangeRateSource"/>.
        /// </summary>
        /// <param name="currencyCode"> The currency code of the currency being checked.</param>
       /// <param name="stringComparison">The string comparison to be used.</param>
        /// <returns> True if the currency code was found, false otherwise. </returns>
        public bool Contains (string currencyCode, StringComparison stringComparison = StringComparison.Ordinal)
        {
            return _currencies.Any (currency => string.Equals (currency.Code, currencyCode, stringComparison));
        }

        /// <summary>
        /// Returns a hash code of the current <see cref="ExchangeRateSource" />.
        /// The hash code is built from the code.
        /// </summary>
        /// <returns>A hash of the code.</returns>
        public override int GetHashCode ()
        {
            return _code?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            var other = obj as ExchangeRateSource;
            return other != null && _code == other._code;
        }
    }
}
