using System;
using System.Linq;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using Storm.Tests.MarketServer;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class NewsTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public NewsTests(MarketServerFixture server) => _server = server;

        private static void WaitUntil(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!done() && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(done(), "timed out");
        }

        [Fact]
        public void HeadlinesOfTwoSourcesComeNewestFirstAndAnArticleCarriesItsStory()
        {
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            var set = ServerSet.From(ServerSetSource.File, ("NAME", "Stand-in"), ("MT", $"bin://127.0.0.1:{_server.BinaryAddress.Port}"),
                ("AVALANCHE", _server.HttpAddress), ("NEWS_PAGE_PROVIDER", _server.HttpAddress + "news/"));
            var connection = GvIpcMarketConnection.FromServerSetAndProductIds(set, new AsyncSemaphore(AvalancheConnection.DefaultConnectionLimit), new[] { "MVXLT" });
            connection.AsFacet<CredentialsFacet>().SetCredentials("BraveTia", "alice", "pw");

            using var news = connection.GetNews(new[] { "ENERGYWIRE", "FXNEWS" });
            WaitUntil(() => news.Status == SynchronizationStatus.Stable && news.Count == 3);
            Assert.Equal(new[] { "Euro firms ahead of central bank meeting", "OPEC+ keeps output policy unchanged", "Crude inventories fall for a third week" },
                news.Select(header => header.Headline));

            using var article = connection.GetNewsArticle("1003", "ENERGYWIRE");
            WaitUntil(() => article.Status == SynchronizationStatus.Stable);
            Assert.Equal(("OPEC+ keeps output policy unchanged", "Producers agreed to keep current quotas through the first quarter."), (article.Headline, article.Story));
        }
    }
}
