using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using QuadeRex.Authentication;
using Storm.DataSource;
using Storm.Rtd;
using Storm.Tests.MarketServer;
using Xunit;

namespace Storm.Tests.Storm
{
    /// <summary>Drives the RTD server as the spreadsheet does, once the add-in's login has connected the data source to the stand-in.</summary>
    public class RtdTests : IClassFixture<MarketServerFixture>, IDisposable
    {
        private static Task<ConnectionSet> _login;
        private static Task _waitedBeforeLogin;
        private readonly MarketServerFixture _server;
        // The spreadsheet's one thread, shared as the login is: the connection's updates come back on it.
        private static readonly ThreadPoolSynchronizationContext _context = SpreadsheetThread.Context;
        private readonly Dictionary<int, object> _cells = new Dictionary<int, object>();
        private readonly Callback _callback = new Callback();
        private readonly RTD _rtd = new RTD();

        public RtdTests(MarketServerFixture server)
        {
            _server = server;
            // The test's own thread stays off the context: work on it runs one item at a time.
            On(() => _rtd.ServerStart(_callback));
            lock (typeof(RtdTests))
                On(() =>
                {
                    _waitedBeforeLogin ??= DataSourceManager.WaitForConnection(); // asked before the login supplies its credentials
                    _login ??= DataSourceManager.Instance.Connect(ServerSet.From(ServerSetSource.File, ("NAME", "Stand-in"),
                        ("MT", $"bin://127.0.0.1:{_server.BinaryAddress.Port}"), ("AVALANCHE", _server.HttpAddress)), SecureCredentials.TryMake("alice", "pw"));
                });
        }

        public void Dispose() => On(() => _rtd.ServerTerminate());

        private sealed class Callback : IRTDUpdateEvent
        {
            public readonly SemaphoreSlim Notified = new SemaphoreSlim(0);
            public void UpdateNotify() => Notified.Release();
            public int HeartbeatInterval { get; set; }
            public void Disconnect() { }
        }

        private void On(Action action) => _context.Send(_ => action(), null);

        private object Connect(int topicId, params string[] strings)
        {
            object value = null;
            Array topic = strings;
            bool getNewValues = false;
            On(() => value = _rtd.ConnectData(topicId, ref topic, ref getNewValues));
            return _cells[topicId] = value;
        }

        /// <summary>Calls RefreshData on each notification until the topic's cell is no longer empty (and meets the condition).</summary>
        private async Task<object> Cell(int topicId, Func<object, bool> done = null)
        {
            await _login.WaitAsync(TimeSpan.FromSeconds(60));
            for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await _callback.Notified.WaitAsync(200))
            {
                On(() =>
                {
                    int count = 0;
                    var updates = (object[,])_rtd.RefreshData(ref count);
                    for (int i = 0; i < count; i++)
                        _cells[(int)updates[0, i]] = updates[1, i];
                });
                if (_cells.TryGetValue(topicId, out var value) && !Equals(value, string.Empty) && (done == null || done(value)))
                    return value;
            }
            throw new TimeoutException($"topic {topicId} got no value");
        }

        [Fact]
        public async Task AWaitForConnectionAskedBeforeTheLoginEndsWhenItConnects()
        {
            await _login.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.True(_waitedBeforeLogin.IsCompletedSuccessfully);
        }

        [Fact]
        public async Task DailyAndIntradayTopicsHaveTheirValuesAfterRefreshData()
        {
            Connect(1, "daily", "CL.Z26", "close", "2026-09-03", "0");
            Connect(2, "intraday", "CL.F27", "close", "5", "2026-12-15 14:35:00", "0");

            Assert.Equal(70.39, Convert.ToDouble(await Cell(1)), 6);
            Assert.Equal(69.97, Convert.ToDouble(await Cell(2)), 6);
        }

        [Fact]
        public async Task AQuoteTopicHasItsValueAfterRefreshDataAndUpdates()
        {
            Connect(5, "quote", "CL.F27", "last");

            var first = await Cell(5);
            Assert.InRange(Convert.ToDouble(first), 1, 1000);
            Assert.NotEqual(first, await Cell(5, value => !Equals(value, first)));
        }

        [Fact]
        public async Task AForwardCurveTopicHasTheContractsCloseOfTheCurveDate()
        {
            // symbol, field, value type, curve date, curve version, contract month
            Connect(7, "forwardcurve", "CL", "Close", "0", "12/16/2026", "", "2/1/2027");
            // a date cell's curve date comes as its serial number
            Connect(13, "forwardcurve", "CL", "Close", "0", "46372", "", "2/1/2027");

            Assert.Equal(70.01, Convert.ToDouble(await Cell(7)), 6);
            Assert.Equal(70.01, Convert.ToDouble(await Cell(13)), 6);
        }

        [Fact]
        public async Task AnOptionChainTopicHasTheFieldOfTheOptionAtItsIndexFromTheMoney()
        {
            // underlying, ATM count, ATM index, call or put, field: the put one strike above 70 (nearest CL.G27's last)
            Connect(8, "optionchain", "CL.G27", "2", "1", "P", "Strike");

            Assert.Equal(75.0, Convert.ToDouble(await Cell(8)), 6);
        }

        [Fact]
        public async Task AMoneynessTopicHasTheImpliedVolatilityOfItsOptionGroup()
        {
            // contract, moneyness (1 = 100%), option group (its expiration, yyyyMMdd, as the moneyness table writes it)
            Connect(9, "moneyness", "CL.G27", "1", "20270114");

            Assert.InRange(Convert.ToDouble(await Cell(9)), 5, 100);
        }

        [Fact]
        public async Task ATableIndexTopicHasTheCloseOfTheTenorsContractOnTheCurveDate()
        {
            // symbol, key field, key (a contract month), field, curve date (serial date of 2026-12-16, of 2026-10-23)
            Connect(10, "tableindex", "CL", "Tenor", "Feb 2027", "Close", "46372");
            Connect(11, "tableindex", "CL", "Tenor", "Dec 2026", "Close", "46318");

            Assert.Equal(70.01, Convert.ToDouble(await Cell(10)), 6);
            Assert.Equal(73.0, Convert.ToDouble(await Cell(11)), 6);
        }

        [Fact]
        public async Task ACurveDateTopicBecomesTheEffectiveDateOfItsCurve()
        {
            // symbol, curve date, value type (last); the curve date is shown until the curve is loaded
            Connect(12, "curvedate", "CL", "12/16/2026", "0");

            Assert.Equal("16/12/2026", await Cell(12, value => !Equals(value, "12/16/2026")));
        }

        [Fact]
        public async Task ACombinedDatesTopicsInnerBarsReachNoOtherTopic()
        {
            // topics that get no value (CL.F27 has no options), numbered as the combined dates' inner subscriptions are
            for (var id = 1; id <= 40; id++)
                Connect(id, "optionchain", "CL.F27", "2", "0", "C", "Delta");
            Connect(50, "combinedates", "d", "CL.F27", "12/17/2026", "0");

            await Cell(50);
            await Task.Delay(500);
            await Cell(50);
            Assert.All(Enumerable.Range(1, 40), id => Assert.IsNotType<double>(_cells[id]));
        }

        [Fact]
        public async Task AQuoteTopicOfAnUnknownSymbolShowsTheError()
        {
            Connect(6, "quote", "NO.SUCH", "last");

            Assert.Equal("ERROR", await Cell(6));
            // A cell that asks the same quote after it failed gets the error at once.
            Assert.Equal("ERROR", Connect(7, "quote", "NO.SUCH", "bid"));
        }

        [Fact]
        public async Task ATopicWithABadSymbolShowsTheError()
        {
            Connect(4, "daily", "", "close", "2026-09-03", "0");

            Assert.Equal("ERROR: invalid symbol name", await Cell(4));
        }
    }
}
