/*
 * Date helpers for history requests. A date is normalized by converting the selected period and
 * the weekly start day and passing both to DateTimeNormalizer. The invariant check counts a date
 * as valid only when normalizing it leaves it unchanged. Further predicates classify the period
 * settings, with UsesTradedPeriods combining IsDailyTradedDays and IsAggregatedPeriod.
 * DefaultConversions builds unit and currency conversions from a market symbol.
 */
using System;
using Ellevo.Data;

namespace Storm.Layout
{
    public static class PeriodsExtensions
    {
        public static DateTime Normalize(this IDateOptions dateOptions, DateTime date)
        {
            var period = dateOptions.SelectedPeriod;
            // A null WeeklyStartDay becomes 0, which DayOfWeek reads as Sunday.
            var weeklyStartDay = (DayOfWeek)dateOptions.WeeklyStartDay.GetValueOrDefault();

            return DateTimeNormalizer.Normalize(period, date, weeklyStartDay);
        }
        /// <summary>
        /// The end date is always checked, and the start date only for DataRange and
        /// DynamicDataRange specs. A null date passes.
        /// </summary>
        public static bool CheckInvariants(this IDateOptions dateOptions)
        {
            var checkResult = CheckInvariants(dateOptions, dateOptions.EndDate);
            if (dateOptions.SelectedSpecType == HistoryRequestSpecType.DataRange || dateOptions.SelectedSpecType == HistoryRequestSpecType.DynamicDataRange)
            {
                checkResult = checkResult && CheckInvariants(dateOptions, dateOptions.StartDate);
            }
            return checkResult;
        }
        private static bool CheckInvariants(IDateOptions dateOptions, DateTime? dt)
        {
            // A date passes when Normalize maps it to itself, so normalizing a stored date again
            // changes nothing.
            return !dt.HasValue || dt.Value == dateOptions.Normalize(dt.Value);
        }
        public static Conversions DefaultConversions(this MarketSymbol symbol)
        {
            // The currency is null when the exchange currency is null or empty, not an empty
            // string. The unit is trimmed when present, and the rate source is always the default
            // code.
            return new Conversions(new ConversionsBuilder
                                       {
                                           Unit = symbol.TryGetLotUnit()?.Trim(),
                                           UnitConversionFactor = symbol.TryGetConversionFactor(),
                                           Currency = string.IsNullOrEmpty(symbol.TryGetExchangeCurrency()) ? null : symbol.TryGetExchangeCurrency().Trim(),
                                           CurrencySource = ExchangeRateSource.DefaultCode
                                       });
        }
        public static bool IsAggregatedPeriod(this IDateOptions dateOptions)
        {
            return dateOptions.SelectedPeriod == AggregationType.Weekly ||
                   dateOptions.SelectedPeriod == AggregationType.Monthly ||
                   dateOptions.SelectedPeriod == AggregationType.Quarterly ||
                   dateOptions.SelectedPeriod == AggregationType.Yearly;
        }
        public static bool UsesTradedPeriods(this IDateOptions dateOptions)
        {
            var dailyTradedDays = dateOptions.IsDailyTradedDays();
            // Aggregated periods count as traded periods only when the spec is Periods. Daily data
            // counts as traded periods for either the TradedDays or the CommonPricing mode.
            var aggregatedTradedDays = dateOptions.IsAggregatedPeriod() && dateOptions.SelectedSpecType == HistoryRequestSpecType.Periods;
            return dailyTradedDays || aggregatedTradedDays;
        }
        public static bool IsDailyTradedDays(this IDateOptions dateOptions)
        {
            return dateOptions.SelectedPeriod == AggregationType.Daily &&
                   (dateOptions.DailyLastMode == DailyLastMode.TradedDays || dateOptions.DailyLastMode == DailyLastMode.CommonPricing);
        }
    }
}
