using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using Storm.Rtd;
using Storm.Tests.MarketServer;
using Xunit;

namespace Storm.Tests.Storm
{
    public class HistoryManagerTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public HistoryManagerTests(MarketServerFixture server) => _server = server;

        // One thread at a time, as the spreadsheet's thread runs the RTD server.
        private readonly ThreadPoolSynchronizationContext _context = new ThreadPoolSynchronizationContext();

        private void On(Action action) => _context.Send(_ => action(), null);

        private GvIpcMarketConnection Connect()
        {
            // Made on the context, so that its events come back there; the test's own thread stays off it.
            GvIpcMarketConnection connection = null;
            On(() =>
            {
                var set = ServerSet.From(ServerSetSource.File, ("NAME", "Stand-in"), ("MT", $"bin://127.0.0.1:{_server.BinaryAddress.Port}"),
                    ("AVALANCHE", _server.HttpAddress));
                connection = GvIpcMarketConnection.FromServerSetAndProductIds(set, new AsyncSemaphore(10), new[] { "MVXLT" });
                connection.AsFacet<CredentialsFacet>().SetCredentials("BraveTia", "alice", "pw");
            });
            return connection;
        }

        /// <summary>The values the manager hands back for each topic: the first answer of Subscribe, then its updates.</summary>
        private sealed class Topics
        {
            private readonly Dictionary<RequestID, UpdateValue> _values = new Dictionary<RequestID, UpdateValue>();

            public void Set(RequestID id, in UpdateValue value)
            {
                lock (_values)
                    _values[id] = value;
            }

            /// <summary>Subscribe's own answer, unless an update came first.</summary>
            public void First(int id, UpdateValue value)
            {
                lock (_values)
                    _values.TryAdd(RequestID.Make(id), value);
            }

            public async Task<UpdateValue> Settled(int id)
            {
                for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(50))
                    lock (_values)
                        if (_values.TryGetValue(RequestID.Make(id), out var value) && !value.Equals(UpdateValues.WaitingForData))
                            return value;
                throw new TimeoutException($"topic {id} got no value");
            }
        }

        private static double Number(UpdateValue value)
        {
            Assert.Equal(ReturnCode.Ok, value.RetCode);
            return Convert.ToDouble(value.Value);
        }

        private sealed class NullLog : ILogger
        {
            public void Log(string line) { }
        }

        [Fact]
        public async Task DailyTopicsReadTheBarAtTheirDateAndIndexAndCombinedDatesJoinTheSymbolsDays()
        {
            var connection = Connect();
            HistoryManager manager = null;
            On(() => manager = new HistoryManager(connection.Connection, connection, new NullLog()));
            using var _ = manager;
            var topics = new Topics();
            manager.NewUpdate += topics.Set;
            void Subscribe(int id, params string[] args)
            {
                var formula = FormulaParser.ParseHistory(args, SymbolPrecision.Hundredths);
                On(() => topics.First(id, manager.Subscribe(RTD.RequestType.Daily, RequestID.Make(id), formula.SymbolData, formula.Field, formula.BarDate)));
            }

            Subscribe(1, "daily", "CL.Z26", "close", "2026-09-03", "0");
            Subscribe(2, "daily", "CL.Z26", "close", "2026-09-03", "-1");
            Subscribe(3, "daily", "CL.Z26", "nosuchfield", "2026-09-03", "0");
            Subscribe(6, "daily", "CL.Z26", "close", "2026-09-03", "-5000"); // waits for the earlier days, then is out of bounds
            var combined = FormulaParser.ParseCombinedDates(new[] { "combinedates", "d", "CL.Z26|ACME", "2026-11-19", "1" });
            On(() => topics.First(4, manager.SubscribeToCombinedDates(RTD.RequestType.Daily, RequestID.Make(4), combined.Symbols, combined.BarDate, combined.Index)));

            Assert.Equal(70.39, Number(await topics.Settled(1)), 6);
            Assert.Equal(69.52, Number(await topics.Settled(2)), 6);
            Assert.Equal(UpdateValues.Error, await topics.Settled(3));
            Assert.Equal(UpdateValues.OutOfBounds, await topics.Settled(6));
            Assert.Equal(new DateTime(2026, 11, 20), (await topics.Settled(4)).Value);

            // An index past the joined days' last date waits for data.
            UpdateValue pastTheEnd = default;
            var combinedPastTheEnd = FormulaParser.ParseCombinedDates(new[] { "combinedates", "d", "CL.Z26|ACME", "2026-11-19", "5000" });
            On(() => pastTheEnd = manager.SubscribeToCombinedDates(RTD.RequestType.Daily, RequestID.Make(5), combinedPastTheEnd.Symbols, combinedPastTheEnd.BarDate, combinedPastTheEnd.Index));
            Assert.Equal(UpdateValues.WaitingForData, pastTheEnd);
        }

        [Fact]
        public async Task IntradayTopicsReadTheBarOfTheirCompressionAtTheirTime()
        {
            var connection = Connect();
            IntradayManager manager = null;
            On(() => manager = new IntradayManager(connection.Connection, new NullLog()));
            using var _ = manager;
            var topics = new Topics();
            manager.NewUpdate += topics.Set;
            void Subscribe(int id, params string[] args)
            {
                var formula = FormulaParser.ParseIntraday(args);
                On(() => topics.First(id, manager.Subscribe(RequestID.Make(id), formula.SymbolData, formula.Field, formula.Compression.Value, formula.BarDate)));
            }

            Subscribe(1, "intraday", "CL.F27", "close", "5", "2026-12-15 14:35:00", "0");
            Subscribe(2, "intraday", "CL.F27", "close", "15", "2026-12-15 14:30:00", "1");

            Assert.Equal(69.97, Number(await topics.Settled(1)), 6);
            Assert.Equal(69.82, Number(await topics.Settled(2)), 6);
        }
    }
}
