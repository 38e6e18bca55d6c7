/*
 * Turns a symbol's settings and the user's preferences into ordered lists of formula arguments.
 * History picks the intraday or the history list by period; Quotes and Description give shorter
 * lists. Each list slot is fixed, so an unset setting is yielded as null instead of being skipped,
 * except the ISO option at the end of Description. Private helpers each map one setting to its
 * text code, and most return null when the setting is absent.
 */
using System;
using System.Collections.Generic;
using Ellevo.Data;

namespace Storm.Layout
{
    public class Parameters
    {
        private readonly SymbolData _symbolData;
        private readonly IPreferences _preferences;
        private readonly MarketSymbol _metadata;

        /// <summary>
        /// Leaves preferences and metadata null, which only Quotes and Description can work with;
        /// both History lists read preferences for the blanks strategy.
        /// </summary>
        public Parameters(SymbolData symbolData)
        {
            _symbolData = symbolData;
        }

        public Parameters(SymbolData symbolData, IPreferences preferences, MarketSymbol metadata = null)
        {
            _symbolData = symbolData;
            _preferences = preferences;
            _metadata = metadata;
        }

        /// <summary>
        /// Intraday periods get the six-entry intraday list; every other period gets the
        /// thirteen-entry history list.
        /// </summary>
        public IEnumerable<WithValue> History(IDateOptions dateOptions)
        {
            return dateOptions.SelectedPeriod == AggregationType.Intraday ?
                IntradayParameters(dateOptions) :
                HistoryParameters(dateOptions);
        }

        /// <summary>
        /// Wraps the raw strings from the static helpers, so a missing currency or unit still
        /// yields an entry built from null.
        /// </summary>
        public IEnumerable<WithValue> Quotes()
        {
            yield return StringValue.From(GetCurrencyAndSource(_symbolData));
            yield return StringValue.From(GetUnitAndConversion(_symbolData));
            yield return StringValue.From(GetPrecision(_symbolData));
        }

        public IEnumerable<WithValue> Description()
        {
            yield return GetCurrencyAndSource();
            yield return GetUnitAndConversion();

            yield return GetLeadLag();
            yield return GetRollover();
            // The ISO option is left out when there is none or when its Value equals the quoted
            // text "all".
            var isoOption = GetIsoOption();
            if (isoOption != null && isoOption.Value != "\"all\"")
            {
                yield return isoOption;
            }
        }

        private IEnumerable<WithValue> IntradayParameters(IDateOptions dateOptions)
        {
            yield return GetCurrencyAndSource();
            yield return GetUnitAndConversion();
            yield return GetPrecision();
            yield return GetBlanksStrategy(dateOptions.IsDailyTradedDays(), dateOptions.DailyLastMode == DailyLastMode.Weekdays);

            yield return GetIsoOption();

            // A trailing null keeps the intraday list at six entries.
            yield return null;
        }

        private IEnumerable<WithValue> HistoryParameters(IDateOptions dateOptions)
        {
            yield return GetCurrencyAndSource();
            yield return GetUnitAndConversion();
            yield return GetLeadLag();
            yield return GetBlanksStrategy(dateOptions.IsDailyTradedDays(), dateOptions.DailyLastMode == DailyLastMode.Weekdays);
            yield return GetRollover();

            // The weekly start day slot is filled only for weekly periods; other periods hold null
            // there so later entries keep their index.
            if (dateOptions.SelectedPeriod == AggregationType.Weekly)
            {
                yield return GetWeeklyStartDay();
            }
            else
            {
                yield return null;
            }
                
            // Daily periods leave both the skip-weekends slot and the aggregation slot null; other
            // periods fill them.
            yield return (dateOptions.SelectedPeriod != AggregationType.Daily) ? GetSkipWeekendsWhenAggregating() : null;

            bool isEnableAggregation = dateOptions.SelectedPeriod != AggregationType.Daily;

            yield return isEnableAggregation ? GetAggregationMethods() : null;

            // Underlier slot: filled only when metadata was given, it names a non-empty underlier,
            // and its security type is a future.
            yield return (this._metadata != null &&
                !string.IsNullOrEmpty(this._metadata.TryGetUnderlier()) &&
                SecurityTypes.IsFuture(this._metadata.TryGetSecurityType())) ?
                StringValue.From(this._metadata.TryGetUnderlier()) :
                null;

            yield return GetPrecision();
            yield return GetIsoOption();

            yield return GetSettleForClose();

            yield return GetCalendar();
        }

        private static string GetCurrencyAndSource(SymbolData symbolData)
        {
            var currency = symbolData.Conversions.Currency;
            var currencySource = symbolData.Conversions.CurrencySource;

            // Example: currency USD with source S gives "USD:S", USD alone gives "USD", both empty
            // gives null, and a source with no currency gives ":S".
            if (string.IsNullOrEmpty(currency) && string.IsNullOrEmpty(currencySource))
                return null;

            return string.IsNullOrEmpty(currencySource)
                ? currency
                : string.Format("{0}:{1}", currency, currencySource);
        }

        private static string GetUnitAndConversion(SymbolData symbolData)
        {
            var unit = symbolData.Conversions.Unit;
            var conversion = symbolData.Conversions.UnitConversionFactor;

            // Same scheme: a unit with factor 2 gives "unit:2", no factor gives the unit alone,
            // and neither gives null.
            if (string.IsNullOrEmpty(unit) && conversion == null)
                return null;

            return conversion == null
                ? unit
                : string.Format("{0}:{1}", unit, conversion);
        }

        private static string GetPrecision(SymbolData symbolData)
        {
            // Never null; the precision is passed as its ToString text.
            return symbolData.Conversions.Precision.ToString();
        }

        private WithValue GetCurrencyAndSource()
        {
            return StringValue.From(GetCurrencyAndSource(this._symbolData));
        }

        private WithValue GetUnitAndConversion()
        {
            return StringValue.From(GetUnitAndConversion(this._symbolData));
        }

        private WithValue GetPrecision()
        {
            return StringValue.From(GetPrecision(this._symbolData));
        }

        private WithValue GetSettleForClose()
        {
            return new BoolValue(_preferences.SettleForClose);
        }

        private WithValue GetLeadLag()
        {
            var leadLag = this._symbolData.LeadLag;
            // No lead/lag or zero periods gives null. Otherwise the periods come with a suffix: 2
            // weeks gives "2w", 1 quarter "1q", 3 years just "3"; any other type throws
            // ArgumentException.
            if (leadLag == null || leadLag.Periods == 0) return null;

            string strLeadLagPeriodType;
            
            switch (leadLag.Type)
            {
                case LeadLagType.Week: strLeadLagPeriodType = "w"; break;
                case LeadLagType.Quarter: strLeadLagPeriodType = "q"; break;
                case LeadLagType.Year: strLeadLagPeriodType = String.Empty; break;
                default: throw new ArgumentException("Invalid LeadLagType");
            }
            
            return StringValue.From(string.Format("{0}{1}", leadLag.Periods, strLeadLagPeriodType));
        }

        private WithValue GetBlanksStrategy(bool useTradedDays, bool skipWeekends)
        {
            string value = null;

                // Interpolation uses "id" with traded days and "i" without, adding "s" when
                // skipping weekends, e.g. "ids". A strategy not listed leaves the value null.
                switch (_preferences.BlanksStrategy)
                {
                    case BlanksStrategy.UseNext: value = "n"; break;
                    case BlanksStrategy.UsePrevious: value = "p"; break;
                    case BlanksStrategy.UsePreviousProjected: value = "pp"; break;
                    case BlanksStrategy.Interpolate:
                        value = useTradedDays ? "id" : "i";
                        if (skipWeekends)
                            value += "s";
                        break;
                    case BlanksStrategy.NotAvailable: value = "na"; break;
                }

                // Any static-data behaviour other than None appends "#", e.g. "p#", or gives just
                // "#" when no strategy code was set.
                if (_preferences.StaticData != StaticDataBehavior.None)
                {
                    if (value == null) value = string.Empty;
                    value += "#";
                }
            
                return StringValue.From(value);
        }

        private WithValue GetSkipWeekendsWhenAggregating()
        {
                // Yields true only when the preference is on; otherwise null fills the slot.
                return _preferences.SkipWeekendsWhenAggregating ? PrimitiveValue.From(true) : null;
        }

        private WithValue GetAggregationMethods()
        {
            
                // Average gives "avg", anything else "mmx"; a last-value close appends "-last",
                // e.g. "avg-last".
                string highLow = _preferences.HighLowAggregationMethod == HighLowAggregationMethod.Average ? "avg" : "mmx";
                string close = _preferences.CloseAggregationMethod == CloseAggregationMethod.LastValue ? "-last" : "";
                return StringValue.From(highLow + close);
            
        }

        private WithValue GetIsoOption()
        {
            var isoParams = _symbolData.IsoParams;
            if (isoParams == null) return null;
            // Fixed schedules map to fixed codes, Custom joins From and To with a dash, and any
            // other type throws ArgumentException.
            switch (isoParams.IsoType)
            {
                case ISOType.All: return StringValue.From("all");
                case ISOType.Peak: return StringValue.From("Peak");
                case ISOType.Offpeak: return StringValue.From("Offpeak");
                case ISOType.SchedC_2_16: return StringValue.From("2x16");
                case ISOType.SchedE_2_24: return StringValue.From("2x24");
                case ISOType.SchedJ_2_8: return StringValue.From("2x8");
                case ISOType.SchedK_5_24: return StringValue.From("5x24");
                case ISOType.SchedM_5_8: return StringValue.From("5x8");
                case ISOType.SchedN_7_16: return StringValue.From("7x16");
                case ISOType.SchedO_7_8: return StringValue.From("7x8");
                case ISOType.Custom: return StringValue.From(string.Format("{0}-{1}", isoParams.From, isoParams.To));
                default:
                    throw new ArgumentException("Invalid ISOType");
            }
        }

        private WithValue GetRollover()
        {
            var rollover = this._symbolData.Rollover;
            // A day count wins over a rollover symbol: Days 5 gives "d:5" even when a symbol is
            // set, and a symbol alone gives "s:" followed by the symbol.
            if (rollover != null && rollover.Days != null)
            {
                return StringValue.From(string.Format("d:{0}", rollover.Days));
            }

            if (rollover != null && !string.IsNullOrEmpty(rollover.RolloverSymbol))
            {
                return StringValue.From(string.Format("s:{0}", rollover.RolloverSymbol));
            }

            return null;
        }

        private WithValue GetWeeklyStartDay()
        {
            // Null when no start day is set; otherwise the value's ToString text.
            return _symbolData.WeekStartDay == null ? null : StringValue.From(_symbolData.WeekStartDay.Value.ToString());
        }

        private WithValue GetCalendar()
        {
            return _symbolData.Calendar != null ? StringValue.From(_symbolData.Calendar) : null;
        }

    }
}
