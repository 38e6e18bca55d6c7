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
    }
}
