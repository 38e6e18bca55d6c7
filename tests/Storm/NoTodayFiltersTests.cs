using System;
using Xunit;

namespace Storm.Tests.Storm
{
    public class NoTodayFiltersTests
    {
        [Fact]
        public void ABarOfTheSamePeriodInAnEarlierYearIsNotTodaysBar()
        {
            var today = DateTime.Today;
            Assert.True(NoTodayFilters.MonthlyBarFilter(today));
            Assert.False(NoTodayFilters.MonthlyBarFilter(today.AddYears(-1)));
            Assert.True(NoTodayFilters.QuarterlyBarFilter(today));
            Assert.False(NoTodayFilters.QuarterlyBarFilter(today.AddYears(-1)));

            // An earlier year's week that starts on the same day of the year as this week.
            var weekStart = today.AddDays(-(int)today.DayOfWeek);
            var year = weekStart.Year;
            DateTime earlier;
            do
            {
                year--;
                earlier = new DateTime(year, 1, 1).AddDays(weekStart.DayOfYear - 1);
            }
            while (earlier.DayOfWeek != DayOfWeek.Sunday || earlier.Year != year);
            Assert.True(NoTodayFilters.WeeklyBarFilter(today));
            Assert.False(NoTodayFilters.WeeklyBarFilter(earlier));
        }
    }
}
