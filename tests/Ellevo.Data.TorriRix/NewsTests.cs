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
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class NewsTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public NewsTests(MarketServerFixture server) => _server = server;

        [Fact]
        public void HeadlinesOfTwoSourcesComeNewestFirstAndAnArticleCarriesItsStory()
        {
            var connection = Create(_server);

            using var news = On(() => connection.GetNews(new[] { "ENERGYWIRE", "FXNEWS" }));
            WaitUntil(() => news.Status == SynchronizationStatus.Stable && news.Count == 3);
            Assert.Equal(new[] { "Euro firms ahead of central bank meeting", "OPEC+ keeps output policy unchanged", "Crude inventories fall for a third week" },
                On(() => news.Select(header => header.Headline).ToList()));

            using var article = On(() => connection.GetNewsArticle("1003", "ENERGYWIRE"));
            WaitUntil(() => article.Status == SynchronizationStatus.Stable);
            Assert.Equal(("OPEC+ keeps output policy unchanged", "Producers agreed to keep current quotas through the first quarter."), (article.Headline, article.Story));
        }

        [Fact]
        public void HeadlinesOfADateRangeOpenedAgainAfterTheyLoadedAreLoadedToo()
        {
            var connection = Create(_server);
            var range = new NewsDateRange(new DateTime(2026, 12, 14), new DateTime(2026, 12, 16));

            using var first = On(() => connection.GetNews(new[] { "ENERGYWIRE" }, dateRange: range));
            WaitUntil(() => first.Status == SynchronizationStatus.Stable);
            using var second = On(() => connection.GetNews(new[] { "ENERGYWIRE" }, dateRange: range));
            WaitUntil(() => second.Status == SynchronizationStatus.Stable);
            Assert.Equal(2, On(() => second.Count));
        }
    }
}
