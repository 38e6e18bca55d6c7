/*
 * Adds a settable NativeFrequency, a ToString fallback, a static equality check over two
 * MarketSymbolInfo values, and a NodeAttributes property that starts from a shared default. Equals
 * reads each value through the MarketSymbolInfo interface, so the dates it compares are the
 * DateTime? conversions of the stored dates.
 */
using QuadeRex;
using QuadeRex.Collections;
using System;

namespace Ellevo.Data.TorriRix
{
    public partial class SymbolInfoData
    {
        public string NativeFrequency { get; set; }
         
        public override string ToString()
        {
            // Returns the raw symbol, else the raw description, else "<n/a>". For example, a null
            // symbol with description "Gold" yields "Gold".
            return SymbolDirect ?? DescriptionDirect ?? "<n/a>";
        }

        /// <summary>
        /// Two nulls are equal and a single null is not. Strings use case-sensitive ordinal
        /// comparison. Strike price and conversion factor use a 1e-09 tolerance. The first mismatch
        /// returns false.
        /// </summary>
        public static bool Equals(MarketSymbolInfo x, MarketSymbolInfo y)
        {
            if (x == null) return y == null;
            if (y == null) return false;

            if (!string.Equals(x.Symbol, y.Symbol)) return false;
            if (!string.Equals(x.Description, y.Description)) return false;
            if (!string.Equals(x.SecurityType, y.SecurityType)) return false;
            if (!string.Equals(x.ExchangeCode, y.ExchangeCode)) return false;

            if (!Nullable.Equals(x.ExpirationDate, y.ExpirationDate)) return false;
            if (!Nullable.Equals(x.DisplayDate, y.DisplayDate)) return false;

            if (!EpsilonCompare.Equals(x.StrikePrice, y.StrikePrice, 1e-09)) return false;
            if (!EpsilonCompare.Equals(x.ConversionFactor, y.ConversionFactor, 1e-09)) return false;

            if (!string.Equals(x.Underlier, y.Underlier)) return false;
            if (!string.Equals(x.OptionRoot, y.OptionRoot)) return false;
            if (!string.Equals(x.ExchangeCurrency, y.ExchangeCurrency)) return false;
            if (!string.Equals(x.LotUnit, y.LotUnit)) return false;
            if (!string.Equals(x.FidGroup, y.FidGroup)) return false;
            if (!string.Equals(x.DataProvider, y.DataProvider)) return false;

            if (x.TableSupported != y.TableSupported) return false;

            // A null time zone matches only another null. Otherwise TimeZoneInfo.Equals decides.
            if (x.TimeZone == null)
            {
                if (y.TimeZone != null) return false;
            }
            else if (!x.TimeZone.Equals(y.TimeZone)) return false;

            if (x.CurvePeriod is null)
            {
                if (!(y.CurvePeriod is null)) return false;
            }
            else if (!x.CurvePeriod.Equals(y.CurvePeriod)) return false;

            if (!WithExchangeCodeHelpers.EqualAltExchanges(x, y)) return false;

            if (!x.NodeAttributes.Equals(y.NodeAttributes)) return false;

            return true;
        }

        /// <summary>
        /// Each new instance starts with the attribute set from
        /// NodeAttributeProviders.SymbolAttributes until it is assigned.
        /// </summary>
        public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; set; } = NodeAttributeProviders.SymbolAttributes;
    }
}
