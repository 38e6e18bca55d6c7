/*
 * Copies insertion settings from one options object onto another, field by field. In every method
 * the values flow from the second argument into the extension target. The shared MutualPreferences
 * part is copied through CopyMutualFrom unless copyShared is false; calendar table options have no
 * shared part.
 */
using Ellevo.Data;

namespace Storm.Layout
{
    public static class InsertOptionsExt
    {
        /// <summary>
        /// Reads from dst and writes to src. A non-null firstTime replaces the copied FirstTime
        /// value: passing true sets src.FirstTime to true whatever dst holds.
        /// </summary>
        public static void CopyMutualFrom(this MutualPreferences src, MutualPreferences dst, bool? firstTime = null) {
            src.FirstTime = firstTime ?? dst.FirstTime;
            src.QuotesDirection = dst.QuotesDirection;
            src.ColumnDisplay = dst.ColumnDisplay;
            src.TimeZoneDisplay = dst.TimeZoneDisplay;
            src.KeepExistingFormatting = dst.KeepExistingFormatting;
            src.ShowEmptyLineBelowHeader = dst.ShowEmptyLineBelowHeader;
        }

        public static void CopyFrom(this IInsertQuoteOptions src, IInsertQuoteOptions dst, bool copyShared = true) {
            if (copyShared) {
                // Called without firstTime, so FirstTime is taken from dst.
                src.CopyMutualFrom(dst);
            }

            // Option analytics settings are copied whether or not the shared part is.
            src.ContractPriceSelection = dst.ContractPriceSelection;
            src.UnderlyingPriceSelection = dst.UnderlyingPriceSelection;
            src.OptionCalculationModelCode = dst.OptionCalculationModelCode;
            src.InterestRate = dst.InterestRate;
            src.OptionsAnalyticsPrecision = dst.OptionsAnalyticsPrecision;
        }

        public static void CopyFrom(this IPreferences preferences, IPreferences other, bool copyShared = true) {
            if (copyShared) {
                preferences.CopyMutualFrom(other);
            }

            // BlanksStrategy, StaticData and MarkStaticData also exist on curve-series
            // preferences, but each preference type copies only its own set.
            preferences.Order = other.Order;
            preferences.BlanksStrategy = other.BlanksStrategy;
            preferences.IncludeAverage = other.IncludeAverage;
            preferences.IncludeStandardDeviation = other.IncludeStandardDeviation;
            preferences.IncludeMinimum = other.IncludeMinimum;
            preferences.IncludeMaximum = other.IncludeMaximum;
            preferences.UnitCurrencyAlwaysVisible = other.UnitCurrencyAlwaysVisible;
            preferences.ShowDates = other.ShowDates;
            preferences.ShowSymbolNameInHeader = other.ShowSymbolNameInHeader;
            preferences.ShowDescriptionsInHeader = other.ShowDescriptionsInHeader;
            preferences.StaticData = other.StaticData;
            preferences.MarkStaticData = other.MarkStaticData;
            preferences.SkipWeekendsWhenAggregating = other.SkipWeekendsWhenAggregating;
            preferences.SettleForClose = other.SettleForClose;
        }

        public static void CopyFrom(this ICurveSeriesPreferences preferences, ICurveSeriesPreferences other, bool copyShared = true) {
            if (copyShared) {
                preferences.CopyMutualFrom(other);
            }

            preferences.TimeLineOrder = other.TimeLineOrder;
            preferences.SkipWeekends = other.SkipWeekends;
            preferences.CurveDatesInSeparateRow = other.CurveDatesInSeparateRow;
            preferences.BlanksStrategy = other.BlanksStrategy;
            preferences.HeaderOutputParts = other.HeaderOutputParts;
            preferences.StaticData = other.StaticData;
            preferences.MarkStaticData = other.MarkStaticData;
        }

        public static void CopyFrom(this ICalendarsTableOptions options, ICalendarsTableOptions other) {
            // Start and end are copied both as a cell and as a date, so whichever one the source
            // uses carries over.
            options.SelectedType = other.SelectedType;
            options.ShowDescriptions = other.ShowDescriptions;
            options.ShowRelative = other.ShowRelative;
            options.StartDateCell = other.StartDateCell;
            options.StartDate = other.StartDate;
            options.EndDateCell = other.EndDateCell;
            options.EndDate = other.EndDate;
            options.FieldsHeaderPlace = other.FieldsHeaderPlace;
        }
    }
}
