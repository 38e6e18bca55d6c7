namespace Storm.Layout {
    using System;

    public static class SeasonalDateMaker {
        public static IHistoryDateMaker For(IDateOptions dateOptions) 
        {
            switch (dateOptions.SelectedSeasonalRange) 
            {
                case SeasonalRange.Daily:
                    return new DailySeasonalData(dateOptions);
                case SeasonalRange.Weekly:
                    return new WeeklySeasonalData(dateOptions);
                case SeasonalRange.Monthly:
                    return new MonthlySeasonalData(dateOptions);
                default:
                    throw new Exception("Invalid seasonal range.");
            }
        }
    }
}
