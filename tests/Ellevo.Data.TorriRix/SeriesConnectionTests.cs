using System;
using System.Linq;
using Ellevo.Data;
using Storm.Tests.MarketServer;
using Xunit;
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class SeriesConnectionTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public SeriesConnectionTests(MarketServerFixture server) => _server = server;

        [Fact]
        public void AWeeklySeriesAggregatesTheServersDailyBarsOfEachWeek()
        {
            var connection = Create(_server);
            var symbol = new SingleSymbolEntity("CL.F27");

            using var daily = On(() => connection.GetTimeSeries(symbol, Aggregation.Daily));
            using var weekly = On(() => connection.GetTimeSeries(symbol, Aggregation.Weekly(AggregatedPriceSelection.Trade)));
            var sunday = new DateTime(2026, 9, 6);
            WaitUntil(() => daily.From(sunday) != null && daily.Any(bar => bar.Time < sunday) && weekly.Any(bar => bar.Time == sunday));

            Field Named(TimeSeries series, string name) => series.AvailableFields.First(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            var (dailyHigh, dailyClose, weeklyHigh, weeklyClose) = (Named(daily, "High"), Named(daily, "Close"), Named(weekly, "High"), Named(weekly, "Close"));
            var week = On(() => weekly.Where(bar => bar.Time == sunday).Select(bar => (High: bar.GetSlow(weeklyHigh), Close: bar.GetSlow(weeklyClose))).Single());
            var days = On(() => daily.Where(day => day.Time >= sunday && day.Time < sunday.AddDays(7))
                .Select(day => (High: (double?)day.GetSlow(dailyHigh), Close: day.GetSlow(dailyClose))).ToList());
            Assert.Equal(4, days.Count);
            Assert.Equal(days.Max(day => day.High), week.High);
            Assert.Equal(days.Last().Close, week.Close);
        }
    }
}
