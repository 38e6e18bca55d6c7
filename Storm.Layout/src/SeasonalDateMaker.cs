/*
 * Picks the seasonal date maker for the options' seasonal range, daily, weekly or monthly; any
 * other value throws a plain Exception rather than falling back.
 */
namespace Storm.Layout {
    using System;
    using Ellevo.Data;

    public static class SeasonalDateMaker {
        public static IHistoryDateMaker For(IDateOptions dateOptions) 
        {
            switch (dateOptions.SelectedSeasonalRange) 
            {
                case SeasonalType.Daily:
                    return new DailySeasonalData(dateOptions);
                case SeasonalType.Weekly:
                    return new WeeklySeasonalData(dateOptions);
                case SeasonalType.Monthly:
                    return new MonthlySeasonalData(dateOptions);
                default:
                    throw new Exception("Invalid seasonal range.");
            }
        }
    }
}
