using System;
using System.Linq;
using Ellevo.Data;
using Storm.Tests.MarketServer;
using Xunit;
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class QuoteLiveTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public QuoteLiveTests(MarketServerFixture server) => _server = server;

        [Fact]
        public void AQuoteGetsItsValueAndThenTheLiveUpdatesKeepingTheOtherFields()
        {
            var connection = Create(_server);
            var quote = On(() => connection.AsFacet<DynamicQuoteFacet>().GetQuote(new SingleSymbolEntity("CL.F27")));
            object Last() => quote.Status == SynchronizationStatus.Stable
                ? quote.Fields.Where(field => field.Name == "Last").Select(quote.GetSlow).FirstOrDefault() : null;

            WaitUntil(() => Last() != null);
            var first = On(Last);
            Assert.InRange(Convert.ToDouble(first), 1, 1000);
            WaitUntil(() => !Equals(Last(), first));
            // a live update carries the changed fields only; the others keep the first answer's values
            Assert.Equal(33052.0, On(() => quote.Fields.Where(field => field.Name == "Volume").Select(quote.GetSlow).Single()));
        }
    }
}
