using System;
using System.Linq;
using Ellevo.Data;
using Storm.Tests.MarketServer;
using Xunit;
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class MarketConnectionTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public MarketConnectionTests(MarketServerFixture server) => _server = server;

        [Fact]
        public void SymbolSearchFindsTheSymbolsWhoseDescriptionHoldsTheText()
        {
            var connection = Create(_server);

            using var search = connection.SmartSymbolSearch("Crude Oil Jan");
            WaitUntil(() => search.Status == SynchronizationStatus.Stable && search.Results.Any());
            Assert.Contains("CL.F27", search.Results.Select(symbol => symbol.Symbol));
            Assert.DoesNotContain("ACME", search.Results.Select(symbol => symbol.Symbol));
        }

        [Fact]
        public void DailySeriesHoldsTheSymbolsBarsInDateOrder()
        {
            var connection = Create(_server);

            using var series = connection.GetTimeSeries(new SingleSymbolEntity("CL.Z26"), Aggregation.Daily);
            WaitUntil(() => series.Status == SynchronizationStatus.Stable && series.Any());
            var close = series.AvailableFields.Single(field => field.Name == "Close");
            var first = series.First();
            Assert.Equal((new DateTime(2026, 9, 1), (object)69.79), (first.Time, first.GetSlow(close)));
            Assert.Equal(series.Select(bar => bar.Time).OrderBy(time => time), series.Select(bar => bar.Time));
        }

        [Fact]
        public void RefusedLoginIsReportedAsCredentialsNeededWithTheServersMessage()
        {
            var connection = Create(_server, "alice", " ");
            string message = null;
            connection.CredentialsNeeded += (service, error) => message = error;

            using var quote = connection.GetQuote("CL.F27");
            WaitUntil(() => message != null);
            Assert.Equal("Invalid login or password.", message);
        }
    }
}
