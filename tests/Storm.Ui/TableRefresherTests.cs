using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using QuadeRex.Collections;
using Microsoft.Office.Interop.Excel;
using Storm.DataSource;
using Storm.Layout;
using Storm.Tests.MarketServer;
using Storm.Ui;
using Xunit;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Storm.Tests.StormUi
{
    /// <summary>The refresh of a history table: read back from its marker and cells, fetched again from the stand-in, rewritten.</summary>
    public class TableRefresherTests : IClassFixture<MarketServerFixture>
    {
        private readonly ConnectionSet _connections;
        private readonly ThreadPoolSynchronizationContext _context = new ThreadPoolSynchronizationContext();

        /// <summary>A connection set of its own (the data source manager's is the RTD tests'), signed in to the stand-in.</summary>
        public TableRefresherTests(MarketServerFixture server)
        {
            // Made on a context that runs one work item at a time, as the add-in's thread does: the server's answers come back
            // there in order (on the test's own context they went to the thread pool, and a fetch now and then never ended).
            var market = On(_context, () =>
            {
                var set = ServerSet.From(ServerSetSource.File, ("NAME", "Stand-in"), ("MT", $"bin://127.0.0.1:{server.BinaryAddress.Port}"),
                    ("AVALANCHE", server.HttpAddress));
                var connection = GvIpcMarketConnection.FromServerSetAndProductIds(set, new AsyncSemaphore(10), new[] { "MVXLT" });
                connection.AsFacet<CredentialsFacet>().SetCredentials("BraveTia", "alice", "pw");
                return connection;
            });
            _connections = new ConnectionSet(market, market.Connection, null);
        }

        [Fact]
        public async Task RefreshRereadsAHistoryTableAndRewritesItWithTheServersBars()
        {
            var marker = await Insert(_context, _connections, new[] { ("CL.F27", new[] { "Close" }) });
            var sheet = (Worksheet)marker.Worksheet;

            // The close of 16 Dec, the third data row, then goes stale.
            Range close = sheet.Range["B5"];
            Assert.Contains("70.61", close.Formula);
            close.Formula = "0";

            var reports = new List<TableRefreshReport>();
            var group = new RefreshGroup(g => reports.AddRange(g.RefreshReports));
            group.AddTableToRefresh(marker);
            TableRefresher.Refresh(marker, new RefreshOptions(RefreshType.ForceFullRefresh) { Group = group }, _connections);

            Assert.True(reports.Single().Success, reports.Single().Description);
            Assert.Contains("70.61", close.Formula);
            Assert.Contains("GvDaily(\"CL.F27\"", close.Formula);
        }

        [Fact]
        public async Task TheSymbolsReadBackKeepEachSymbolsFieldsAndSkipTheMovingAverageColumns()
        {
            var marker = await Insert(_context, _connections, new[] { ("CL.F27", new[] { "Close", "High" }), ("CL.G27", new[] { "Close" }) }, 2);
            TableFinder.TryGetTableInfo(marker, out string state);
            var info = new TableInfo();
            PropertyStore.Load(info, state);

            var symbols = new SymbolCollector(marker).Collect(HistoryOptions.FromTableInfo(info), info.NumberOfResultLeafs, info.NumberOfFields,
                null, LegacyPreferences.FromOptions(state, info.Version)).ToList();

            Assert.Equal(new[] { "CL.F27: Close, High", "CL.G27: Close" }, symbols.Select(s => $"{s.Symbol}: {string.Join(", ", s.SelectedFields)}"));
        }

        /// <summary>A daily table of the symbols' fields over four days, inserted as the history dialog inserts it.</summary>
        private static async Task<Range> Insert(ThreadPoolSynchronizationContext context, ConnectionSet connections, (string Symbol, string[] Fields)[] symbols, params int[] movingAverages)
        {
            var app = new ApplicationClass();
            Range marker = ((Worksheet)app.Workbooks.Add().Worksheets[1]).Range["A1"];
            var info = new TableInfo
            {
                NumberOfResultLeafs = symbols.Length, NumberOfFields = symbols.Sum(s => s.Fields.Length), NumberOfPeriods = 4,
                MovingAverageIntervals = movingAverages, Version = new Version(4, 20, 0, 0)
            };
            info.DateOptions.SelectedPeriod = AggregationType.Daily;
            info.DateOptions.SelectedSpecType = HistoryRequestSpecType.DataRange;
            info.DateOptions.StartDate = new DateTime(2026, 12, 14);
            info.DateOptions.EndDate = new DateTime(2026, 12, 17);
            var options = HistoryOptions.FromTableInfo(info);
            options.Description = PropertyStore.Save(info);
            foreach (var (symbol, fields) in symbols)
                options.Symbols.Add(new SymbolData(new SymbolDataBuilder { Symbol = symbol, SelectedFields = fields.ToList() }));
            // Started on the connection's context, as the insert windows start them on the add-in's thread (on the test's context
            // the server's answers came out of order; on none, they shared the process's one posting thread with other tests).
            options.Metadata = await On(context, () => new MetaDataMultiFetcher(connections.MarketConnection, symbols.Select(s => s.Symbol)).Start());
            options.TimeSeries = await On(context, () => new FetcherWrapper(connections, options).Start());
            Inserter.Insert(app, InsertHelpers.InsertHistoryData(marker, options), false, "", "");
            options.TimeSeries.DisposeAll();
            return marker;
        }

        private static T On<T>(ThreadPoolSynchronizationContext context, Func<T> run)
        {
            T result = default;
            context.Send(_ => result = run(), null);
            return result;
        }
    }
}
