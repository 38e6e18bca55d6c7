using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Refreshes one table from its marker cell: reads the state its marker formula saved, fetches the data again and
    /// rewrites the table the way <see cref="TableUi"/> inserts it. Each table reports to <see cref="RefreshOptions.Group"/>.
    /// </summary>
    internal static class TableRefresher
    {
        private static readonly TraceSource __trace = TraceSources.New("TableRefresher");

        public static void Refresh(Range markerCell, RefreshOptions options, ConnectionSet connections)
        {
            var startUtc = DateTime.UtcNow;
            string description;
            bool success;
            try
            {
                success = TryRefresh(markerCell, options, connections, out description);
            }
            catch (Exception ex)
            {
                __trace.TraceError($"Refresh of the table at {Address(markerCell)} failed due to {ex}");
                success = false;
                description = ex.Message;
            }

            if (description == null)
            {
                // Not a table of this refresh (no marker, or another symbol's).
                options.Group?.Skip(markerCell);
                return;
            }

            options.Group?.OnRefreshFinished(new TableRefreshReport(markerCell, success, description, startUtc, DateTime.UtcNow));
        }

        /// <summary>
        /// The value type of each selected field of each symbol of a history table, as its field set declares it.
        /// </summary>
        public static async Task<FieldValueTypes> ResolveFieldValueTypes(IHistoryOptions options, ConnectionSet connections, CancellationToken cancellationToken)
        {
            var builder = FieldValueTypes.GetBuilder();
            foreach (var symbol in options.Symbols)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fieldSet = FieldSetResolver.InitiateResolve(connections, symbol.Symbol);
                var fields = await StormCustomFields.GetFieldsByFieldSet(fieldSet, options.DateOptions.SelectedPeriod);
                builder.Add(symbol.Symbol, fields.Fields.Where(f => symbol.SelectedFields.Contains(f.Name)));
            }

            return builder.Build();
        }

        private static bool TryRefresh(Range cell, RefreshOptions options, ConnectionSet connections, out string description)
        {
            if (TableFinder.TryGetTableInfo(cell, out string state))
                return RefreshHistory(cell, state, false, options, connections, out description);
            if (TableFinder.TryGetChartInfo(cell, out state))
                return RefreshHistory(cell, state, true, options, connections, out description);

            if (!TableFinder.TryGetFormula(cell, out GvTableFormula formula, out _) || formula == GvTableFormula.Unknown)
            {
                // Another Gv formula, no table's marker: nothing to refresh.
                description = null;
                return false;
            }

            description = $"A {formula} table can't be refreshed here: open it with its insert dialog.";
            __trace.TraceWarning($"{description} ({Address(cell)})");
            return false;
        }

        /// <summary>
        /// The insert path of <see cref="TableUi.InsertHistory"/> and <see cref="TableUi.InsertChart"/>, from the saved state.
        /// </summary>
        private static bool RefreshHistory(Range cell, string state, bool isChart, RefreshOptions options, ConnectionSet connections, out string description)
        {
            var tableInfo = new TableInfo();
            PropertyStore.Load(tableInfo, state);
            tableInfo.Version ??= new Version(1, 0, 0, 0);

            var historyOptions = isChart ? HistoryOptions.FromChartInfo(tableInfo) : HistoryOptions.FromTableInfo(tableInfo);
            historyOptions.Description = state;
            BackwardTableCompatibility.EnsureBackwardCompatibility(historyOptions, tableInfo.Version);

            var legacyPreferences = LegacyPreferences.FromOptions(state, tableInfo.Version);
            var collector = new SymbolCollector(cell);
            var symbols = (tableInfo.Version.IsOldVersion()
                ? collector.ExtractOldSymbols(historyOptions.Preferences, legacyPreferences)
                : collector.Collect(historyOptions, tableInfo.NumberOfResultLeafs, tableInfo.NumberOfFields,
                    isChart ? tableInfo.ChartType : (ChartType?)null, legacyPreferences)).ToList();
            symbols.Iter(historyOptions.Symbols.Add);

            if (options.Symbol != null && symbols.All(s => s.Symbol != options.Symbol))
            {
                description = null;
                return false;
            }

            var dateOptions = historyOptions.DateOptions;
            var period = dateOptions.SelectedPeriod;
            historyOptions.Metadata = Wait(() => new MetaDataMultiFetcher(connections.MarketConnection, symbols.Select(s => s.Symbol)).Start());
            if (period != AggregationType.Seasonal && period != AggregationType.Intraday)
            {
                historyOptions.TimeSeries = Wait(() => new FetcherWrapper(connections, historyOptions).Start());
                dateOptions.PrefetchedDates = new SortedSet<DateTime>(historyOptions.TimeSeries.SelectMany(ts => ts, (ts, bar) => bar.Time));
                dateOptions.LastDate = dateOptions.GetLastDate();
            }
            else if (period == AggregationType.Seasonal)
            {
                dateOptions.LastDate = null;
            }

            var types = period == AggregationType.Intraday
                ? Wait(() => ResolveFieldValueTypes(historyOptions, connections, CancellationToken.None))
                : null;
            var refreshStamp = historyOptions.Preferences.StaticData == StaticDataBehavior.Refresh
                ? (DateTime?)DateTime.UtcNow
                : default(DateTime?);

            var app = cell.Application;
            try
            {
                using (new CalculationDisabler(app, extraCaution: false, caller: "TableRefresher"))
                {
                    InsertChartInfo chartInfo = null;
                    var location = cell;
                    if (isChart)
                    {
                        if (!ChartInserter.TryGetChartInfo(cell, tableInfo.ChartName, ChartInserter.SheetAreaPosition.Chart, out chartInfo))
                        {
                            description = "There is not enough space to insert chart.";
                            return false;
                        }
                        location = chartInfo.DataPosition;
                    }

                    Utilities.GetTableRange(historyOptions, cell, tableInfo.NumberOfResultLeafs, tableInfo.NumberOfFields,
                        tableInfo.NumberOfPeriods, isChart, SkipOptions.None).ClearContents();

                    var insertResult = InsertHelpers.InsertHistoryData(location, historyOptions, types, false, false, refreshStamp);
                    Inserter.Insert(app, insertResult, showProgress: false, title: "Refresh in progress", message: "Refreshing history data");

                    if (isChart)
                    {
                        chartInfo.Block = insertResult.Range;
                        chartInfo.Type = tableInfo.ChartType;
                        chartInfo.Name = tableInfo.ChartName;
                        ChartInserter.Insert(historyOptions, chartInfo);
                    }
                }
            }
            finally
            {
                historyOptions.TimeSeries?.DisposeAll();
            }

            description = isChart ? "Chart refreshed." : "Table refreshed.";
            return true;
        }

        /// <summary>
        /// Runs a fetch off Excel's thread, so that its continuations don't wait for the thread that waits for them.
        /// </summary>
        private static T Wait<T>(Func<Task<T>> fetch) => Task.Run(fetch).GetAwaiter().GetResult();

        private static string Address(Range cell) => cell.Address[false, false, XlReferenceStyle.xlA1, true];
    }
}
