using Ellevo.Data;
using Storm.Tests.MarketServer;
using Storm.Ui;
using Xunit;
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.StormUi
{
    public class CalendarsSelectionModelTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public CalendarsSelectionModelTests(MarketServerFixture server) => _server = server;

        [Fact]
        public void CalendarAskedForBeforeTheListArrivesIsSelectedWhenItDoes()
        {
            var connection = Create(_server);

            var model = On(() =>
            {
                var created = new CalendarsSelectionModel(connection);
                created.LoadCalendar("NYMEX");
                return created;
            });

            WaitUntil(() => model.Status == SynchronizationStatus.Stable);
            Assert.Equal("NYMEX", On(() => model.SelectedCalendar?.Symbol.Expression));
        }
    }
}
