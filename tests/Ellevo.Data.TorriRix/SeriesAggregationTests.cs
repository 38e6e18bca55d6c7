using System;
using System.Linq;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class SeriesAggregationTests
    {
        [Theory]
        [InlineData(AggregatedPriceSelection.Trade)]
        [InlineData(AggregatedPriceSelection.Bid)]
        public void DailyBarsMakeABarAWeekDatedWithTheWeeksStart(AggregatedPriceSelection closeSelection)
        {
            var bars = new[]
            {
                new SeriesBar(new DateTime(2026, 3, 2), 10, 12, 9, 11, 100) { ExpirationDate = new Date(2026, 4, 20) },
                new SeriesBar(new DateTime(2026, 3, 4), 11, 15, 10, 14, 300) { ExpirationDate = new Date(2026, 5, 19) },
                new SeriesBar(new DateTime(2026, 3, 9), 14, 14, 13, 13, 50),
            };
            var method = new AggregationMethod(AggregationType.Weekly, HighLowAggregationMethod.MinMax, false, DayOfWeek.Sunday, closeSelection);

            var weeks = AggregatedTimeSeries.AggregateFutureBars(bars, method, true).ToList();

            Assert.Equal(new[] { new DateTime(2026, 3, 1), new DateTime(2026, 3, 8) }, weeks.Select(week => week.TradeDate.Value));
            var first = weeks[0];
            Assert.Equal((10.0, 15.0, 9.0, 14.0), (first.Open.Value, first.High.Value, first.Low.Value, first.Close.Value));
            Assert.Equal(new Date(2026, 5, 19), first.ExpirationDate);
            Assert.Single(AggregatedTimeSeries.AggregateFutureBars(bars, method, false));
        }

        [Fact]
        public void TheVolumeOfAWeeklyBarIsTheSumOfItsDays()
        {
            var bars = new[] { new SeriesBar(new DateTime(2026, 3, 2), 10, 12, 9, 11, 100), new SeriesBar(new DateTime(2026, 3, 4), 11, 15, 10, 14, 300) };
            var method = new AggregationMethod(AggregationType.Weekly, HighLowAggregationMethod.MinMax, false, DayOfWeek.Sunday, AggregatedPriceSelection.Trade);

            Assert.Equal(400L, AggregatedTimeSeries.AggregateFutureBars(bars, method, true).Single().Volume);
        }
    }
}
