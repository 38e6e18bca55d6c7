using System;
using System.Linq;
using System.Threading;
using Ellevo.Data;
using QuadeRex;
using Storm.Tests.MarketServer;
using Xunit;
using Xunit.Abstractions;
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class QuoteLiveTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;
        private readonly ITestOutputHelper _out;

        public QuoteLiveTests(MarketServerFixture server, ITestOutputHelper o) { _server = server; _out = o; }

        [Fact]
        public void AQuoteGetsItsValueAndThenLiveUpdates()
        {
            var connection = Create(_server);
            var context = new ThreadPoolSynchronizationContext();
            global::Ellevo.Data.Quote quote = null;
            TimeZones tz = null; context.Send(_ => tz = ((global::Ellevo.Data.TorriRix.GvIpcMarketConnection)connection).TimeZones, null);
            SynchronizedResult<MarketSymbol> search = null; SymbolResolutionResult res = null;
            context.Send(_ => search = connection.AsFacet<SymbolSearchFacet>().ExactSymbolSearch("CL.F27"), null);
            context.Send(_ => res = connection.Resolve(new SingleSymbolEntity("CL.F27")), null);
            context.Send(_ => quote = connection.AsFacet<DynamicQuoteFacet>().GetQuote(new SingleSymbolEntity("CL.F27")), null);
            for (int i = 0; i < 30; i++) { Thread.Sleep(200); _out.WriteLine(tz.Status + " / " + search.Status + " " + search.GetType().Name + " | " + res.Status + " " + res.IsValidSymbol + " | " + quote.Status + " " + quote.ErrorMessage + " " + quote.Fields.Count()); }
        }
    }
}
