/*
 * Builds a one-line label for a symbol from its description and its conversion, lead/lag and
 * rollover settings, each written as a bracketed token. The symbol's own currency and unit take
 * precedence over the defaults that are passed in. A blank description is replaced by the symbol
 * name. GetDescriptionWithFallback applies the same fallback to a MarketSymbol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Storm
{
    public static class SymbolDescription
    {
        /// <summary>
        /// The symbol and its Conversions are read without null checks, so both must be set. Only
        /// defaultConversions, field and description may be null.
        /// </summary>
        public static string Create(string description, SymbolData symbol, Conversions defaultConversions = null, string field = null, bool showSymbolName = false)
        {
            var tokens = new List<string>();

            string symbolName = null;

            if (showSymbolName) {
                symbolName = $"- {symbol.Symbol} -";
            }

            string unitAndFactor = GetUnit(symbol, defaultConversions);
            string currencyAndSource = GetCurrency(symbol, defaultConversions);

            // Currency and unit share one bracket when both are present. For example, currency USD
            // with source S and unit bbl with factor 2 give "[USD:S/bbl(2)]".
            if (!string.IsNullOrEmpty(currencyAndSource) && !string.IsNullOrEmpty(unitAndFactor)) {
                tokens.Add($"[{currencyAndSource}/{unitAndFactor}]");
            }
            else if (!string.IsNullOrEmpty(currencyAndSource)) {
                tokens.Add($"[{currencyAndSource}]");
            }
            else if (!string.IsNullOrEmpty(unitAndFactor)) {
                tokens.Add($"[{unitAndFactor}]");
            }
            tokens.Add(GetLeadLag(symbol));
            tokens.Add(GetRollover(symbol));

            // The lead/lag and rollover helpers return null when their setting is absent, and this
            // filter drops those entries.
            var effective = tokens.Where(parameter => !string.IsNullOrEmpty(parameter));

            // With no usable description, the bare symbol is used in its place, unless the dashed
            // name was already requested.
            if (string.IsNullOrWhiteSpace(description)) {
                description = null;
                if (string.IsNullOrEmpty(symbolName)) {
                    symbolName = symbol.Symbol;
                }
            }

            // Tokens are joined with no separator, for example "[USD][Lag 3w][Roll 5d]". The parts
            // are then joined with spaces, and empty parts are dropped. IsoParams takes precedence
            // over field.
            return string.Join(" ", new string[] { symbolName, description, string.Join(string.Empty, effective), symbol.IsoParams?.ToString() ?? field }
                .Where(parameter => !string.IsNullOrEmpty(parameter)));
        }

        private static string GetUnit(SymbolData symbol, Conversions defaultConversions)
        {
            string unitAndFactor = null;
            if (symbol.Conversions.Unit != null) {
                unitAndFactor = symbol.Conversions.Unit;
                // The factor is appended only when it is present and positive, so a zero or
                // negative factor leaves just the unit name.
                if (symbol.Conversions.UnitConversionFactor is double factor && factor > 0) {
                    unitAndFactor = $"{unitAndFactor}({symbol.Conversions.UnitConversionFactor.Value})";
                }
            }
            else if (defaultConversions != null && defaultConversions.Unit != null) {
                // Default values are trimmed, but the symbol's own unit and currency are used
                // exactly as stored.
                unitAndFactor = defaultConversions.Unit.Trim();
            }

            return unitAndFactor;
        }

        private static string GetCurrency(SymbolData symbol, Conversions defaultConversions)
        {
            string currencyAndCcp = null;
            if (symbol.Conversions.Currency != null) {
                currencyAndCcp = symbol.Conversions.Currency;
                if (symbol.Conversions.CurrencySource != null) {
                    currencyAndCcp = symbol.Conversions.Currency + ":"+ symbol.Conversions.CurrencySource;
                }
            }
            else if (defaultConversions != null && defaultConversions.Currency != null) {
                currencyAndCcp = defaultConversions.Currency.Trim();
            }

            return currencyAndCcp;
        }

        private static string GetLeadLag(SymbolData symbol)
        {
            if (symbol.LeadLag == null) {
                return null;
            }

            var leadLag = symbol.LeadLag;
            // Positive periods read as Lag and zero or negative periods as Lead, with the sign
            // removed. For example, -2 quarterly gives "[Lead 2q]". Any type other than quarterly
            // or weekly is shown as days.
            var leadLagMode = leadLag.Periods > 0 ? "Lag" : "Lead";
            var leadLagType = leadLag.Type == LeadLagType.Quarterly
                ? "q"
                : leadLag.Type == LeadLagType.Weekly
                    ? "w"
                    : "d";

            return $"[{leadLagMode} {Math.Abs(leadLag.Periods)}{leadLagType}]";
        }

        private static string GetRollover(SymbolData symbol)
        {
            if (symbol.Rollover == null) {
                return null;
            }

            var rollover = symbol.Rollover;
            // A day count wins over a rollover symbol. Without one, the rollover symbol is shown,
            // for example "[Roll as X]".
            if (rollover.Days != null) {
                return $"[Roll {rollover.Days.Value}d]";
            }

            return $"[Roll as {rollover.RolloverSymbol}]";
        }

        /// <summary>
        /// Returns null for a null leaf and falls back to the symbol code when the description is
        /// blank or whitespace.
        /// </summary>
        public static string GetDescriptionWithFallback(MarketSymbol leaf)
        {
            if (leaf == null) {
                return null;
            }

            var description = leaf.Description;
            if (string.IsNullOrWhiteSpace(description))
                return leaf.Symbol;

            return description;
        }
    }
}
