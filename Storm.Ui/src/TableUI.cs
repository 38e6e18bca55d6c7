/*
 * Shows the WPF dialogs that create or edit market-data tables and charts in an Excel worksheet,
 * then writes the chosen data into the sheet. Each public Insert method follows the same order.
 * VerifyTableLocation resolves the application and sheet, and InitializeWindow makes the dialog a
 * child of the Excel window. A TableFinder lookup restores a table already at the location and
 * selects its range. ShowDialogWithOverlaps runs the dialog and asks before any other non-blank
 * cells are overwritten. On confirmation the old selection is cleared and Insert writes the data
 * inside a CalculationDisabler scope. Every method shares one static UserStorage and a few static
 * option objects, so settings and precision carry over from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.CrashReporting;
using Ellevo.Data;
using Ellevo.Windows.Controls.Data;
using Ellevo.Windows.Controls.Data.Telemetry;
using Ellevo.Presentation;
using Storm.DataSource;
using Storm.Layout;
using System.Globalization;
using Application = Microsoft.Office.Interop.Excel.Application;
using Window = System.Windows.Window;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Storm.Ui
{
    /// <summary>
    /// Every member is static, so a settings change made by one insertion call is seen by the next
    /// one in the same process.
    /// </summary>
    internal static class TableUi
    {
        /// <summary>
        /// Names of the custom document properties written to workbooks and worksheets.
        /// InsertHistory and InsertChart set WorksheetIntraday to 1 when they insert a dynamic
        /// intraday range.
        /// </summary>
        public static class CustomPropertyNames
        {
            public const string WorkbookVersion = "GvWorkbookVersion";
            public const string WorksheetIntraday = "GvHasIntradayRange";
            public const string WorksheetTable = "GvHasTableInfo";
        }

        /// <summary>
        /// Both key names hold the same text, but one is stored under StoreKeys.Moneyness and the
        /// other under StoreKeys.OptionChain, so the two values never overwrite each other.
        /// </summary>
        private const string __moneynessFieldsPropertyName = "Fields";
        private const string __optionFieldsPropertyName = "Fields";

        /// <summary>
        /// Trace source used by Tracer and by every failure path in this class.
        /// </summary>
        private static readonly TraceSource    __trace           = QuadeRex.Diagnostics.TraceSources.New("TableUI");
        /// <summary>
        /// Single storage object behind Settings. Dialogs edit its settings object in place, and
        /// each SaveUserSettings call persists whatever state it holds at that moment.
        /// </summary>
        private static readonly UserStorage    __storage         = new UserStorage();

        /// <summary>
        /// Matches a whole cell formula that is one GvQuote call, with or without the
        /// Storm.ExcelMacros prefix. Because .+ is greedy, optionFormula captures everything up to
        /// the last comma that still has text after it before the closing parenthesis. For example,
        /// "=GvQuote(A,B,C)" gives optionFormula "A,B".
        /// </summary>
        private static readonly Regex _quoteFormulaRegex =
            new Regex("^=(Storm\\.ExcelMacros\\.)?GvQuote\\((?<optionFormula>.+),.+\\)$", RegexOptions.Compiled);

        private static readonly string[]    __defaultQuoteFields =
            new[] { "Description", "Last", "Net Change", "High", "Low", "Open", "Settle" };
        
        /// <summary>
        /// Every known option chain field name, copied once. It is used to filter saved selections
        /// and is handed to the options dialog as its full field list.
        /// </summary>
        private static readonly string[] __allOptionChainFields =
            OptionChainFields.AllFields.ToArray();
        /// <summary>
        /// The default selection is the full list itself. The property getter returns a copy
        /// through ToArray, so a caller cannot change this shared array.
        /// </summary>
        private static readonly string[] __defaultOptionChainFields = __allOptionChainFields;

        /// <summary>
        /// Default moneyness columns as text. The getter below returns a fresh array of them
        /// whenever no selection is stored.
        /// </summary>
        private static readonly IEnumerable<string> __defaultMoneynessFields =
            new List<string> { "55", "70", "85", "100", "115", "130", "145" };

        /// <summary>
        /// Shared option objects. InsertMatrix, InsertOptions, InsertForwardCurve and
        /// InsertCurveSeries copy Precision between them, and InsertHistory resets
        /// ShowEmptyLineBelowHeader on the time-series one. These changes last for the rest of the
        /// process.
        /// </summary>
        private static readonly InsertQuoteOptions       __insertQuoteOptions       = new InsertQuoteOptions();
        private static readonly PlainInsertTimeSeriesOptions __insertTimeSeriesOptions = new PlainInsertTimeSeriesOptions();
        private static readonly InsertOptionChainOptions __insertOptionChainOptions = new InsertOptionChainOptions();

        /// <summary>
        /// Crash reporter used by InsertTable's catch block.
        /// </summary>
        private static readonly CrashReporter __reporter = Storm.Ui.SharedProperties.CrashReporter;

        /// <summary>
        /// A disposable scope that each public Insert method wraps around its whole body. It logs
        /// "Inserting &lt;name&gt;" and an opening brace, indents the trace output, and on Dispose
        /// logs the closing brace and the elapsed time. Because it runs in a using block, early
        /// returns and exceptions are logged too.
        /// </summary>
        private sealed class Tracer : IDisposable
        {
            private readonly Stopwatch _stopwatch;

            public Tracer(string tableName)
            {
                // The timer starts before anything is logged, so the measured time includes the
                // trace calls themselves.
                _stopwatch = Stopwatch.StartNew();
                __trace.TraceInformation("Inserting " + tableName);
                __trace.TraceInformation("{");
                // Trace.Indent raises the process-wide indent level used by trace listeners.
                // Dispose lowers it again, so each constructor call must be paired with exactly
                // one Dispose.
                Trace.Indent();
            }

            /// <summary>
            /// Formats the time using its largest non-zero unit. 1 day 2 h 3 min 4 s gives
            /// "01.02:03:04". 95 s gives "01:35". Under a minute it shows plain seconds with up to
            /// two decimals, so 2.5 s gives "2.5" and 3 s gives "3".
            /// </summary>
            private static string Display(TimeSpan ts)
            {
                if (ts.Days > 0)
                    return ts.ToString("dd\\.hh\\:mm\\:ss");
                if (ts.Hours > 0)
                    return ts.ToString("hh\\:mm\\:ss");
                if (ts.Minutes > 0)
                    return ts.ToString("mm\\:ss");
                return ts.TotalSeconds.ToString("0.##");
            }

            public void Dispose()
            {
                // The stopwatch is stopped before the unindent and the closing log lines, so those
                // calls are not counted in the time reported by "After:".
                _stopwatch.Stop();
                Trace.Unindent();
                __trace.TraceInformation("}");
                __trace.TraceInformation("After: " + Display(_stopwatch.Elapsed));
            }
        }

        /// <summary>
        /// Reads the stored comma-joined option chain field list and drops any name not in the
        /// known field list. If nothing is stored, or every stored name is dropped, it returns a
        /// copy of the defaults, so the result is never empty. Writing an empty array removes the
        /// key, and the next read falls back to the defaults. That branch also keeps Aggregate,
        /// which throws on an empty sequence, away from empty input.
        /// </summary>
        private static string[] SelectedOptionChainFields
        {
            get
            {
                string val;
                if (StoreKeys.OptionChain.TryGetValue(__optionFieldsPropertyName, out val))
                {
                    // The Where filter is lazy and runs once for Any and again for ToArray. Both
                    // passes give the same result because the known field list is fixed.
                    var savedFields = val.Split(',')
                        .Where(fld => Array.IndexOf(__allOptionChainFields, fld) >= 0);

                    if (savedFields.Any())
                        return savedFields.ToArray();
                }
                return __defaultOptionChainFields.ToArray();
            }
            set
            {
                if (value.Length > 0)
                    StoreKeys.OptionChain.SetValue(__optionFieldsPropertyName, value.Aggregate((x, y) => x + "," + y));
                else
                    StoreKeys.OptionChain.Remove(__optionFieldsPropertyName);
            }
        }

        /// <summary>
        /// Same pattern as the option chain property, but pipe-separated and without filtering. Any
        /// stored text comes back as it is: "55|100" reads as ["55", "100"]. An empty array removes
        /// the key so that the default columns return.
        /// </summary>
        private static string[] SelectedMoneynessFields
        {
            get
            {
                string val;
                if (StoreKeys.Moneyness.TryGetValue(__moneynessFieldsPropertyName, out val))
                    return val.Split("|".ToCharArray());
                return __defaultMoneynessFields.ToArray();
            }
            set
            {
                if (value.Length > 0)
                    StoreKeys.Moneyness.SetValue(__moneynessFieldsPropertyName, value.Aggregate((x, y) => x + "|" + y));
                else
                    StoreKeys.Moneyness.Remove(__moneynessFieldsPropertyName);
            }
        }

        /// <summary>
        /// Exposes the settings object held by the shared storage. Changes made through it are
        /// written by the next SaveUserSettings call.
        /// </summary>
        internal static IUserSettings Settings { get { return __storage.Settings; } }

        /// <summary>
        /// Opens the history dialog at a location and, on confirmation, writes time-series data
        /// there. If a history table already exists at that location, the dialog is first filled
        /// from its saved state and the symbols read back from its cells. The method returns
        /// Success on confirm or cancel, InvalidLocation from the location check, and
        /// InsertionFailed when the data insertion throws.
        /// </summary>
        public static TableInsertionResult InsertHistory(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("History"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                // On failure the out result already holds the InvalidLocation status and message,
                // so it is returned unchanged.
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;

                InsertTimeSeriesWindow dlg = InitializeWindow(new InsertTimeSeriesWindow(connections, Settings.HistorySettings.DateOptions, Settings), app);
                // This changes the shared static options object, not a per-call copy, so later
                // insertions in the process also see false.
                __insertTimeSeriesOptions.ShowEmptyLineBelowHeader = false;
                dlg.Options = Settings.HistorySettings.Preferences;

                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;
                try
                {
                    string options;
                    // TryGetTableInfo returns the saved option text of a history table at the
                    // location. When it finds one, the dialog is rebuilt from that text and the
                    // existing layout is measured.
                    if (TableFinder.TryGetTableInfo(location, out options))
                    {
                        dlg.RestoreState(options);

                        // A table saved without a version is given 1.0.0.0. The
                        // backward-compatibility pass, the legacy preferences and
                        // Utilities.IsOldVersion all read this value, and IsOldVersion chooses
                        // between the old and current symbol extractors.
                        if (dlg.Version == null) dlg.Version = new Version(1, 0, 0, 0);
                        var historyOptions = dlg.MakeHistoryOptions();
                        BackwardTableCompatibility.EnsureBackwardCompatibility(historyOptions, dlg.Version);
                        var numberOfSymbols = dlg.NumberOfResultLeafs;
                        var legacyHistoryPreferences = LegacyPreferences.FromOptions(options, dlg.Version);
                        var symbols = CollectSymbols(location, historyOptions, dlg.NumberOfResultLeafs, dlg.NumberOfFields, default,
                            Utilities.IsOldVersion(dlg.Version), legacyHistoryPreferences);
                        dlg.AddSymbols(symbols);
                        // The symbols are also added to historyOptions because GetTableRange below
                        // measures the table from these options.
                        symbols.Iter(historyOptions.Symbols.Add);

                        // The field count comes from the dialog when it is positive. Otherwise it
                        // is the sum of each symbol's selected fields: two symbols with 3 and 2
                        // fields give 5.
                        var n = dlg.NumberOfFields > 0
                            ? dlg.NumberOfFields
                            : symbols.Aggregate(0, (sum, s) => sum + s.SelectedFields.Count);

                        // Selecting the existing table's range matters later.
                        // ShowDialogWithOverlaps excludes this range from the overwrite warning,
                        // and the confirm path clears app.Selection, which still points at this
                        // range.
                        cloneOfTableRange = Utilities.GetTableRange(historyOptions, location, dlg.NumberOfResultLeafs, n, dlg.NumberOfPeriods, false, SkipOptions.Dates);
                        cloneOfTableRange.Select();
                        existingTable = true;
                    }
                }
                catch (Exception ex)
                {
                    // If loading the existing table fails, existingTable stays false, so the
                    // dialog opens as a new table and nothing is cleared before insertion.
                    __trace.TraceError($"Failed to load existing table data due to {ex}");
                }

                dlg.Options.FirstTime = !existingTable;
                // While the dialog closes, the overlap check builds a reader from the dialog's
                // current options. This gives the range the new table would cover at the location.
                var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange, loc =>
                    HistoricTableReader.From(loc, LoadTableInfoFrom(dlg.MakeHistoryOptions().Description)));
                // Recent symbols are saved whether the dialog was confirmed or not.
                // GetFrequentSymbols adds the inserted symbols only when the result is true.
                SaveRecentSymbols(dlg, result2);

                // A null result, meaning the dialog ended without the confirm or cancel button, is
                // treated the same as cancel.
                if (result2.GetValueOrDefault())
                {
                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertHistory"))
                    {
                        // Clears the previously selected table range before writing, so cells the
                        // new layout no longer uses do not keep stale values.
                        if (existingTable) app.Selection.ClearContents();

                        location.Select();

                        var insertHistoryOptions = dlg.MakeHistoryOptions();
                        var types = dlg.MakeFieldValueTypes();

                        // A refresh time stamp is set only when static data uses Refresh
                        // behaviour. For every other behaviour it stays null.
                        var refreshStamp = insertHistoryOptions.Preferences.StaticData == StaticDataBehavior.Refresh
                            ? (DateTime?)DateTime.UtcNow
                            : default(DateTime?);

                        // The fetch is wrapped in a Lazy so it runs inside Insert's try block.
                        // There a failure shows a message box before it is rethrown into the catch
                        // below.
                        var insertResult = new Lazy<InsertResult>(() => InsertHelpers.InsertHistoryData(
                            location, insertHistoryOptions, types, false, false, refreshStamp));

                        try
                        {
                            Insert(app, insertResult, title: "Insertion in progress", message: "Inserting history data");
                            // The subscription is made only after a successful insertion. If
                            // Insert throws, control goes straight to the catch.
                            ExcelMacros.Subscribe(insertHistoryOptions);

                            // The worksheet is marked only when all three settings are true
                            // together: intraday period, dynamic request spec and dynamic
                            // static-data behaviour.
                            if (insertHistoryOptions.DateOptions.SelectedPeriod == AggregationType.Intraday
                                && insertHistoryOptions.DateOptions.SelectedSpecType == HistoryRequestSpecType.Dynamic
                                && insertHistoryOptions.Preferences.StaticData == StaticDataBehavior.Dynamic)
                            {
                                // Mark the worksheet as holding a dynamic intraday range.
                                CustomDocumentProperties.SetCustomProperty(sheet, TableUi.CustomPropertyNames.WorksheetIntraday, 1);
                            }
                        }
                        catch (Exception ex)
                        {
                            __trace.TraceError($"Insertion failed due to {ex}.");
                            // The failure result keeps the dialog result and the existing-table
                            // flag. This path returns before the date options are copied back and
                            // before the settings are saved.
                            return new TableInsertionResult(TableInsertionStatus.InsertionFailed)
                            {
                                Error = ex.Message,
                                DialogResult = result2,
                                OpenedExistingTable = existingTable
                            };
                        }
                        finally
                        {
                            // The time series built for the insertion are disposed whether the
                            // insertion succeeded or failed.
                            insertHistoryOptions.TimeSeries.DisposeAll();
                        }
                    }
                }

                // The dialog's date choices become the stored defaults even after a cancel.
                Settings.HistorySettings.DateOptions.CopyFrom(dlg.DateOptions);
                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Chart version of InsertHistory. The data block is written at a position chosen by
        /// ChartInserter, and a chart is then built over the inserted range. If an existing chart
        /// is found at the location, its dialog state, symbols and title are restored first.
        /// </summary>
        public static TableInsertionResult InsertChart(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Chart"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;

                var dlg = InitializeWindow(new InsertChartWindow(connections, Settings.HistorySettings.DateOptions, __storage.Settings), app);
                dlg.Options = __storage.Settings.HistorySettings.Preferences;
                // The dialog's date options are overwritten with the stored defaults. When an
                // existing chart is found, RestoreState below replaces them again.
                Settings.HistorySettings.DateOptions.CopyTo(dlg.DateOptions);

                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;
                try
                {
                    string options;
                    if (TableFinder.TryGetChartInfo(location, out options))
                    {
                        // Restore the parameters of the existing table
                        dlg.RestoreState(options);
                        var historyOptions = dlg.MakeHistoryOptions();
                        BackwardTableCompatibility.EnsureBackwardCompatibility(historyOptions, dlg.Version);
                        var numberOfSymbols = dlg.NumberOfResultLeafs;
                        var legacyHistoryPreferences = LegacyPreferences.FromOptions(options, dlg.Version);
                        var symbols = CollectSymbols(location, historyOptions, dlg.NumberOfResultLeafs, dlg.NumberOfFields, dlg.ChartType,
                            isOlderVersion: false, legacyPreferences: legacyHistoryPreferences);

                        InsertChartInfo info;
                        // When the current chart title matches the generic title for these symbols
                        // and this aggregation period, it is rebuilt from the current symbols and
                        // flagged as generic. A title the user wrote is passed on unchanged and
                        // flagged as not generic.
                        if (ChartInserter.TryGetChartInfo(location, dlg.ChartName, ChartInserter.SheetAreaPosition.Chart, out info))
                        {
                            var title = ChartTitleUtils.GetTitle(info.Chart?.Chart);
                            var isGenericTitle = false;
                            if (ChartTitleUtils.IsGenericTitle(title, symbols.Select(s => s.Symbol),
                                AggregationSpecHelpers.GetAggregationSpec(historyOptions.DateOptions).Period))
                            {
                                isGenericTitle = true;
                                title = ChartTitleUtils.MakeTitle(symbols.Select(s => s.Symbol),
                                    AggregationSpecHelpers.GetAggregationSpec(historyOptions.DateOptions).Period);
                            }
                            dlg.SetTitle(title, isGenericTitle);
                        }

                        dlg.AddSymbols(symbols);
                        // Unlike the history table, the range is measured with the chart flag set
                        // and without skipping date cells.
                        cloneOfTableRange = Utilities.GetTableRange(historyOptions, location, dlg.NumberOfResultLeafs, dlg.NumberOfFields, dlg.NumberOfPeriods, true, SkipOptions.None);
                        cloneOfTableRange.Select();
                        existingTable = true;
                    }
                }
                catch (Exception ex)
                {
                    __trace.TraceError($"Failed to load data of the existing table due to {ex}");
                }

                dlg.Options.FirstTime = !existingTable;
                InsertChartInfo chartInfo = null;
                // For an existing chart, ChartInserter looks in the chart's own area. For a new
                // one it looks for a free data area.
                var locateArea = existingTable ? ChartInserter.SheetAreaPosition.Chart : ChartInserter.SheetAreaPosition.Data;
                // The location provider writes to chartInfo through its out argument each time the
                // Closing handler runs the overlap check. The code after the dialog reads that
                // captured value, and a null there is reported as lack of space.
                var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange, loc =>
                        HistoricTableReader.From(loc, LoadTableInfoFrom(Utilities.SaveState(dlg))),
                    loc => ChartInserter.TryGetChartInfo(loc, dlg.ChartName, locateArea, out chartInfo) ? chartInfo.DataPosition : loc
                );
                SaveRecentSymbols(dlg, result2);

                if (result2.GetValueOrDefault())
                {
                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertChart"))
                    {
                        if (existingTable) app.Selection.ClearContents();
                        // chartInfo is also null when the overlap check never ran. In both cases
                        // the user sees the same message and the method returns InsertionFailed.
                        if (chartInfo == null)
                        {
                            __trace.TraceInformation("No enough space to insert chart.");
                            ShowInfoDialog(app, "There is not enough space to insert chart.");
                            return new TableInsertionResult(TableInsertionStatus.InsertionFailed)
                            {
                                DialogResult = result2,
                                OpenedExistingTable = existingTable,
                                Error = "There is not enough space to insert chart."
                            };
                        }
                        // A name chosen by ChartInserter replaces the dialog's name, so the chart
                        // is inserted and saved under that name.
                        if (chartInfo.Name != null)
                            dlg.ChartName = chartInfo.Name;

                        var chartPosition = chartInfo.DataPosition;
                        // The data is written at the chart's data position, not at the original
                        // location.
                        chartPosition.Activate();

                        var insertHistoryOptions = dlg.MakeHistoryOptions();
                        var types = dlg.MakeFieldValueTypes();
                        var insertResult = new Lazy<InsertResult>(() =>
                            InsertHelpers.InsertHistoryData(chartPosition, insertHistoryOptions, types, false, false));

                        try
                        {
                            Insert(app, insertResult, title: "Insertion in progress", message: "Inserting history data");
                            ExcelMacros.Subscribe(insertHistoryOptions);

                            if (insertHistoryOptions.DateOptions.SelectedPeriod == AggregationType.Intraday
                                && insertHistoryOptions.DateOptions.SelectedSpecType == HistoryRequestSpecType.Dynamic
                                && insertHistoryOptions.Preferences.StaticData == StaticDataBehavior.Dynamic)
                            {
                                // Mark the worksheet as holding a dynamic intraday range.
                                CustomDocumentProperties.SetCustomProperty(sheet, TableUi.CustomPropertyNames.WorksheetIntraday, 1);
                            }
                        }
                        finally
                        {
                            insertHistoryOptions.TimeSeries.DisposeAll();
                        }

                        try
                        {
                            // Reading Value here reuses the result already computed inside Insert,
                            // so the data is not fetched twice.
                            chartInfo.Block = insertResult.Value.Range;
                            chartInfo.Type = dlg.ChartType;
                            chartInfo.Name = dlg.ChartName;
                            chartInfo.NewTitle = dlg.ChartTitle;
                            chartInfo.GenerateTitle = dlg.IsGeneratedTitle;
                            ChartInserter.Insert(insertHistoryOptions, chartInfo);
                        }
                        catch (Exception ex)
                        {
                            __trace.TraceError($"Cannot insert chart due to {ex}");
                            // If building the chart fails, the inserted data block is kept, a
                            // refresh of it is scheduled, and the method returns failure without
                            // saving settings.
                            ExcelMacros.ScheduleRefreshTable(chartPosition, false);
                            return new TableInsertionResult(TableInsertionStatus.InsertionFailed)
                            {
                                DialogResult = result2,
                                OpenedExistingTable = existingTable,
                                Error = ex.Message
                            };
                        }
                    }
                }

                Settings.HistorySettings.DateOptions.CopyFrom(dlg.DateOptions);
                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Opens the quote dialog and writes a quote table. An existing table is read back to
        /// recover its symbols, its field list and its size. The field map passed to the insertion
        /// combines the option fields with the fields of every field set used by the chosen
        /// symbols.
        /// </summary>
        public static TableInsertionResult InsertQuote(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Quote"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;

                // The dialog starts with the default quote fields held by the storage's quote
                // fields provider.
                var dlg = InitializeWindow(new InsertQuoteWindow(connections, __storage.Settings, __storage.QuoteFieldsProvider.DefaultFields), app);
                dlg.Options = __storage.Settings.QuoteSettings.Preferences;
                dlg.DataSource = connections.MarketConnection;
                dlg.Options = __storage.Settings.QuoteSettings.Preferences;

                Microsoft.Office.Interop.Excel.Range clone = null;
                try
                {
                    string options;
                    if (TableFinder.TryGetQuoteInfo(location, out options))
                    {
                        dlg.RestoreState(options);

                        // additional blank line below the header
                        var additionalBlankLine = dlg.Options.ShowEmptyLineBelowHeader == true ? 1 : 0;
                        var noo = dlg.NumberOfResultLeafs;

                        var collector = new SymbolCollector(location);

                        // The quotes read from the sheet are converted to symbol data and resolved
                        // against the market connection before they are given to the dialog.
                        var rl = Utilities.ResolveSymbols(
                            collector.CollectQuotes(dlg.Options, noo).ToList().
                                Select(symbol => symbol.ToSymbolData()), 
                            connections.MarketConnection, SymbolSelectionContext.Quote);
                        dlg.AddSymbols(rl);
                        // Field names come from the header row when quotes run horizontally and
                        // from the header column otherwise.
                        var fields = collector.CollectQuoteFields(dlg.Options.QuotesDirection == QuotesDirection.Horizontal);
                        dlg.FieldsModel.ResetSelectedFields(fields);
                        // Horizontal layout: rows are the symbols plus the optional blank line,
                        // and columns are the fields. Vertical layout swaps the two. Three symbols
                        // with a blank line and five fields give Offset[4,5] horizontally and
                        // Offset[5,4] vertically, counted from the header cell at location.
                        var numberOfCurrentRows = noo + additionalBlankLine;
                        var numberOfCurrentColumns = fields.Count;
                        if (dlg.Options.QuotesDirection == QuotesDirection.Vertical)
                        {
                            var temp = numberOfCurrentRows;
                            numberOfCurrentRows = numberOfCurrentColumns;
                            numberOfCurrentColumns = temp;
                        }

                        existingTable = true;
                        clone = sheet.Range[location, location.Offset[numberOfCurrentRows, numberOfCurrentColumns]];
                        clone.Select();
                    }
                }
                catch
                {
                    // most likely no data in loc
                }

                var result2 = ShowDialogWithOverlaps(dlg, location, clone, loc =>
                        QuoteTableReader.From(loc, QuoteTableInfo.From(Utilities.SaveState(dlg))));
                SaveRecentSymbols(dlg, result2);

                if (result2.GetValueOrDefault())
                {
                    // The selected fields are captured before the default fields are saved, and
                    // are then used for the insertion.
                    var selectedFields = dlg.FieldsModel.SelectedFields.ToArray();
                    var defaultFieldSet = dlg.FieldsModel.FieldSets.FirstOrDefault();
                    dlg.FieldsModel.SaveDefaultFields();

                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertQuote"))
                    {
                        if (existingTable) app.Selection.ClearContents();
                        location.Select();

                        // Holds the distinct field set ids seen among the result symbols. Only the
                        // first symbol with each id adds its fields.
                        var ids = new HashSet<Ellevo.Data.FieldSetId>();
                        // The map starts with the option field set, keyed by name. ToDictionary
                        // needs those names to be unique.
                        var allFields = OptionsFieldSet.Instance.Fields.ToDictionary(field => field.Name);

                        // Include the SetFields of all field sets included in the result.
                        foreach (var leaf in dlg.ResultLeafs)
                            if (ids.Add(leaf.FieldSetId))
                                foreach (var f in leaf.AvailableFields?.Fields ?? Ellevo.Data.TorriRix.DefaultFieldSet.SetFields)
                                    allFields[f.Name] = f;

                        // The last argument is true only when the symbols span more than one field
                        // set id. For example, two symbols with the same id give false.
                        var insertResult = new Lazy<InsertResult>(() =>
                            InsertHelpers.InsertQuoteData(location, dlg.Options, dlg.ResultLeafs, selectedFields.Select(f => f.Name), allFields, dlg.Description, ids.Count > 1));

                        Insert(app, insertResult, title: "Inserting Quote table", message: "Loading Quote Data");
                    }
                }

                // Settings and default quote fields are saved whether the dialog was confirmed or
                // cancelled.
                __storage.SaveUserSettings();
                __storage.SaveQuoteDefaultFields();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Opens the matrix dialog and writes a matrix table. isSpread is passed to the dialog as
        /// its spread mode. When an existing matrix is at the location, its saved state and
        /// selected symbol are restored and its range is selected.
        /// </summary>
        public static TableInsertionResult InsertMatrix(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location, bool isSpread = true)
        {
            using (new Tracer("Matrix"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;

                var dlg = InitializeWindow(new InsertMatrixWindow(connections), app);
                dlg.DataSource = connections.MarketConnection;
                dlg.IsSpreadMatrix = isSpread;
                dlg.Options = Settings.QuoteSettings.Preferences;
                dlg.Sheet = sheet;
                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;

                string options;
                if (TableFinder.TryGetMatrixInfo(location, out options))
                {
                    dlg.RestoreState(options);

                    // Read current matrix and recover currently selected security
                    var symbol = new SymbolCollector(location).CollectMatrixSymbols(dlg.Options).SymbolData;
                    if (symbol != null)
                        dlg.AddSymbol(symbol);

                    // One extra row and one extra column are added when ticker display is on, for
                    // the header.
                    var numberOfCurrentRows = dlg.NumberOfRows + (dlg.Options.ColumnDisplay == ColumnDisplay.Ticker ? 1 : 0);
                    var numberOfCurrentColumns = dlg.NumberOfRows + (dlg.Options.ColumnDisplay == ColumnDisplay.Ticker ? 1 : 0);
                    cloneOfTableRange = sheet.Range[location, location.Offset[numberOfCurrentRows, numberOfCurrentColumns]];
                    cloneOfTableRange.Select();
                    existingTable = true;
                }

                dlg.Options.FirstTime = !existingTable;

                if (existingTable)
                {
                    var model = MatrixTableReader.From(location);
                }

                var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange, loc =>
                {
                    var info = new ForwardCurveAndMatrixInfo()
                    {
                        Options = new InsertQuoteOptions()
                    };
                    // The reader's info object is filled by saving the dialog's state to text and
                    // loading it into a fresh object with default quote options.
                    PropertyStore.Load(info, Utilities.SaveState(dlg));

                    return MatrixTableReader.From(loc, info);
                });
                SaveRecentSymbols(dlg, result2);

                if (result2.GetValueOrDefault())
                {
                    // The time-series precision takes the shared quote precision. Both objects are
                    // static, so this lasts beyond this call.
                    __insertTimeSeriesOptions.Precision = __insertQuoteOptions.Precision;

                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertMatrix"))
                    {
                        if (existingTable)
                        {
                            app.Selection.ClearContents();
                            // location is rebound to the cleared selection, which is the old
                            // matrix range, so the new matrix is written starting from that range.
                            location = app.Selection;
                            // Formats are also cleared unless the user asked to keep the existing
                            // formatting.
                            if (!dlg.Options.KeepExistingFormatting)
                                app.Selection.ClearFormats();
                        }
                        location.Select();

                        var insertResult = new Lazy<InsertResult>(() =>
                            InsertHelpers.InsertMatrixData(location, dlg.Options, dlg.SelectedSymbol, dlg.Description, dlg.ExpirationDates, dlg.IsSpreadMatrix, dlg.DateDisplayMode));

                        Insert(app, insertResult, title: "Data insertion in progress", message: "Inserting Matrix");
                    }
                }

                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Opens the moneyness dialog and writes a moneyness table. The column list is read from
        /// storage, and after confirmation the chosen columns are stored back. An existing table
        /// has its options loaded straight into the dialog, and its field list is read back from
        /// the sheet.
        /// </summary>
        public static TableInsertionResult InsertMoneyness(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Moneyness"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;

                var dlg = InitializeWindow(new InsertMoneynessWindow(connections), app);
                dlg.DataSource = connections.MarketConnection;
                // The dialog starts with the stored moneyness columns, or the defaults when none
                // are stored.
                dlg.SelectedFields = new ObservableCollection<string>(SelectedMoneynessFields);
                dlg.Options = Settings.QuoteSettings.Preferences;

                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;
                string options;
                if (TableFinder.TryGetMoneynessInfo(location, out options))
                {
                    // The saved option text is loaded straight onto the dialog's properties
                    // through PropertyStore, rather than through a RestoreState call.
                    PropertyStore.Load(dlg, options);

                    var tmp = new SymbolCollector(location);
                    var quotes = tmp.CollectQuotes(dlg.Options, 1).ToList();

                    // Moneyness field names are read from the header row when quotes are
                    // horizontal and from the header column otherwise.
                    var fields = tmp.CollectMoneynessFields(dlg.Options.QuotesDirection == QuotesDirection.Horizontal);
                    dlg.SelectedFields = new ObservableCollection<string>(fields);
                    // In the horizontal case, rows are the fields plus one and columns are the
                    // dates, then one more column is added. Seven fields and four dates give rows
                    // 8 and columns 5, so the range spans location to Offset[5,8].
                    var numberOfCurrentRows = fields.Count() + 1;
                    var numberOfCurrentColumns = dlg.NumberOfDates;
                    if (dlg.Options.QuotesDirection == QuotesDirection.Vertical)
                    {
                        var temp = numberOfCurrentRows;
                        numberOfCurrentRows = numberOfCurrentColumns;
                        numberOfCurrentColumns = temp;
                    }

                    numberOfCurrentColumns += 1;

                    cloneOfTableRange = sheet.Range[location, location.Offset[numberOfCurrentColumns, numberOfCurrentRows]];
                    cloneOfTableRange.Select();

                    existingTable = true;
                }

                dlg.Options.FirstTime = !existingTable;
                var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange, loc =>
                    {
                        var info = new MoneynessInfo()
                        {
                            Options = new InsertQuoteOptions()
                        };
                        PropertyStore.Load(info, Utilities.SaveState(dlg));
                        // The reader is also told how many result fields the dialog has, so that
                        // it can measure the new table.
                        return MoneynessTableReader.From(loc, info, dlg.ResultFields.Length);
                    }
                );
                SaveRecentSymbols(dlg, result2);

                if (result2.GetValueOrDefault())
                {
                    // The dialog's values are captured into locals before the sheet is changed,
                    // and the Lazy insertion below uses them.
                    var fields = dlg.SelectedFields;
                    var dates = dlg.Dates;
                    var quoteOptions = dlg.Options;
                    var symbol = dlg.Symbol;
                    // Writing an empty column list removes the stored key, so the next dialog
                    // opens with the default columns.
                    SelectedMoneynessFields = fields.ToArray();

                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertMoneyness"))
                    {
                        if (existingTable) app.Selection.ClearContents();
                        location.Select();

                        // A single symbol is passed and the symbols list is null.
                        var insertResult = new Lazy<InsertResult>(() =>
                            InsertHelpers.InsertMoneynessData(location, symbol, symbols: null, dates: dates, fields: fields, options: quoteOptions, description: dlg.Description));

                        Insert(app, insertResult, title: "Data insertion in progress", message: "Fetching Moneyness Data");
                    }
                }

                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Opens the option chain dialog and writes option chains. It works out the layout of an
        /// existing chain from the saved options, then parses each chain's cell formula to rebuild
        /// the underlying, model and volatility of every symbol. The chosen fields are stored, then
        /// read back through the filtering property for the insertion.
        /// </summary>
        public static TableInsertionResult InsertOptions(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Options"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;

                var dlg = InitializeWindow(new InsertOptionsWindow(), app);
                // The option chain precision takes the shared time-series precision before the
                // dialog opens. After confirmation it is copied back the other way.
                __insertOptionChainOptions.Precision = __insertTimeSeriesOptions.Precision;
                dlg.DataSource = connections.MarketConnection;
                // The dialog starts with the stored fields, already filtered to known names, or
                // with every field.
                dlg.SelectedFields = new ObservableCollection<string>(SelectedOptionChainFields);
                dlg.AllFields = __allOptionChainFields;
                dlg.Options = Settings.OptionChainSettings.Preferences;

                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;

                try
                {
                    string options;
                    if (TableFinder.TryGetOptionChainInfo(location, out options))
                    {
                        dlg.RestoreState(options);

                        int numberOfQuoteFieldsInTheBeginning = 0;

                        // Counts how many selected fields, from the start of the list, are quote
                        // fields once a leading "Call " or "Put " is removed, and stops at the
                        // first field that is not one. For [Call Q, Put Q, X], with Q a quote
                        // field and X not, the count is 2.
                        foreach (var textFormula in dlg.SelectedFields)
                        {
                            string textFormulaFieldWoPrefix;

                            if (textFormula.StartsWith("Call "))
                                textFormulaFieldWoPrefix = textFormula.Substring("Call ".Length);
                            else
                                textFormulaFieldWoPrefix = textFormula.StartsWith("Put ")
                                    ? textFormula.Substring("Put ".Length)
                                    : textFormula;

                            if (!OptionChainFields.QuoteFields.Contains(textFormulaFieldWoPrefix)) break;

                            ++numberOfQuoteFieldsInTheBeginning;
                        }

                        // When every selected field is a quote field, the cell holds a GvQuote
                        // formula wrapping the option chain formula. The count is reset to 0
                        // because the formula then sits in the first data column.
                        bool isQuote = numberOfQuoteFieldsInTheBeginning == dlg.SelectedFields.Count;

                        if (isQuote)
                            numberOfQuoteFieldsInTheBeginning = 0;

                        // The first chain formula is one row below the location and two columns to
                        // the right, plus the leading quote columns.
                        var current = location.Offset[1, 2 + numberOfQuoteFieldsInTheBeginning];

                        // Each chain block is three columns wider than its selected fields.
                        var numberOfResultFields = dlg.SelectedFields.Count + 3;

                        var facet = connections.AsFacet<SymbolSearchFacet>();
                        // Vertical chains are stacked Max(8, 2*AtmCount+3) rows apart, and
                        // horizontal chains sit numberOfResultFields columns apart. With AtmCount
                        // 5 the vertical step is 13 rows. With AtmCount 2 it is Max(8, 7) = 8.
                        var offSetX = dlg.Options.QuotesDirection == QuotesDirection.Vertical ? 0 : numberOfResultFields;
                        var offSetY = dlg.Options.QuotesDirection == QuotesDirection.Vertical ? Math.Max(8, 2 * dlg.AtmCount + 3) : 0;
                        for (int i = 0; i < dlg.NumberOfResultLeafs; i++)
                        {
                            string textFormula = (string)current.Formula;

                            // The formula is parsed with argument values evaluated on this sheet.
                            // In the quote layout, the regex first removes the GvQuote wrapper.
                            var formula = ParseOptionChainFormula(sheet, textFormula, isQuote);
                            var underlying = SymbolResolutionExtension.Resolve(facet, formula.Underlying);

                            var selSym = new SelectedOptionChainSymbol(
                                underlying,
                                connections.MarketConnection,
                                formula.Model)
                            {
                                SelectedVolatility = formula.Volatility
                            };
                            dlg.AddSymbol(selSym);
                            current = current.Offset[offSetY, offSetX];
                        }

                        // Vertical layout: endRow = leaves × step − 2, so 2 leaves with AtmCount 5
                        // give 2×13−2 = 24. Horizontal layout: endRow = Max(7, 2*AtmCount+2) − 1,
                        // which gives 11 for AtmCount 5.
                        var endRow = (dlg.Options.QuotesDirection == QuotesDirection.Vertical
                                         ? dlg.NumberOfResultLeafs * Math.Max(8, 2 * dlg.AtmCount + 3) - 1
                                         : Math.Max(7, 2 * dlg.AtmCount + 2)) - 1;
                        // Vertical width is the field count plus 1. Horizontal width is leaves ×
                        // (fields + 3) − 2, so 4 fields and 2 leaves give 12.
                        var endColumn = dlg.Options.QuotesDirection == QuotesDirection.Vertical
                                            ? numberOfResultFields - 2
                                            : dlg.NumberOfResultLeafs * numberOfResultFields - 2;
                        cloneOfTableRange = sheet.Range[location, location.Offset[endRow, endColumn]];
                        cloneOfTableRange.Select();

                        existingTable = true;
                    }
                }
                catch
                {
                }

                var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange, loc =>
                {
                    var options = Utilities.SaveState(dlg);
                    // ResultFields starts as an empty array before the saved state is loaded over
                    // it.
                    var info = new OptionChainInfo { ResultFields = new string[0] };
                    PropertyStore.Load(info, options);
                    return OptionChainTableReader.From(loc, info);
                });
                SaveRecentSymbols(dlg, result2);

                if (result2.GetValueOrDefault())
                {
                    // The chosen fields are stored, and the insertion below reads them back
                    // through the same property. Unknown names are dropped that way, and an empty
                    // choice becomes the full default list.
                    SelectedOptionChainFields = dlg.SelectedFields.ToArray();

                    // Copies the option chain precision back into the shared time-series options.
                    __insertTimeSeriesOptions.Precision = __insertOptionChainOptions.Precision;

                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertOptions"))
                    {
                        if (existingTable) app.Selection.ClearContents();
                        location.Select();

                        var insertResult = new Lazy<InsertResult>(() =>
                            InsertHelpers.InsertOptionChainData(location, dlg.Options, dlg.ResultLeafs, SelectedOptionChainFields, dlg.OptionChainOptions));

                        Insert(app, insertResult, title: "Data Insertion in Progress", message: "Inserting Option Chains");
                    }
                }

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Opens the forward curve dialog and writes a curve table, with a chart when requested.
        /// For an existing curve it restores the dialog, the matching chart by name, the title, the
        /// blank-value handling and the date formats from the sheet and chart. After confirmation
        /// it removes the chart when the chart option has been turned off.
        /// </summary>
        public static TableInsertionResult InsertForwardCurve(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Forward Curve"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                var dlg = InitializeWindow(new InsertForwardCurveWindow(connections), app);
                dlg.DataSource = connections.MarketConnection;
                dlg.Options = Settings.CurveSettings.Preferences;
                dlg.Sheet = sheet;

                Microsoft.Office.Interop.Excel.Range tableRange = null;
                Microsoft.Office.Interop.Excel.ChartObject chartObject = null;
                // The existence of saved table info acts as the existing-table flag for the whole
                // method.
                var tableInfoExists = TableFinder.TryGetForwardCurveInfo(location, out string options);

                if (tableInfoExists)
                {
                    dlg.RestoreState(options);
                    // The existing chart is the first chart object whose name matches the name
                    // saved in the dialog state. It is null when none matches.
                    chartObject = sheet.GetChartObjects().FirstOrDefault(x => x.Name == dlg.ChartName);

                    var additionalBlankLine = dlg.Options.ColumnDisplay == ColumnDisplay.Ticker ? 1 : 0;
                    var numberOfCurrentResultLeafs = dlg.NumberOfResultLeafs;
                    var symbols = new SymbolCollector(location).CollectFowardCurveSymbols(
                        dlg.Options,
                        numberOfCurrentResultLeafs,
                        false,
                        dlg.AutomaticallyDetectDateRanges,
                        dlg.SkipWeekends);
                    dlg.AddSymbols(symbols);

                    // Vertical layout: rows are the symbols, and columns are the curve points plus
                    // the ticker header and the optional separate dates row. Horizontal layout
                    // swaps them. Three symbols, 12 points, ticker header and a dates row give
                    // Offset[3,14] vertically and Offset[14,3] horizontally.
                    var numberOfCurrentRows = numberOfCurrentResultLeafs;
                    var numberOfCurrentColumns = dlg.NumberOfRows + additionalBlankLine;
                    if (dlg.CurveDatesInSeparateRow)
                        numberOfCurrentColumns++;
                    if (dlg.Options.QuotesDirection == QuotesDirection.Horizontal)
                    {
                        var temp = numberOfCurrentRows;
                        numberOfCurrentRows = numberOfCurrentColumns;
                        numberOfCurrentColumns = temp;
                    }

                    tableRange = sheet.Range[location, location.Offset[numberOfCurrentRows, numberOfCurrentColumns]];
                    tableRange.Select();

                    var title = ChartTitleUtils.GetTitle(chartObject?.Chart);
                    // A missing title, or one equal to the generic title for these symbols, is
                    // flagged so that the dialog treats it as generated.
                    dlg.SetTitle(title, string.IsNullOrEmpty(title) || ChartTitleUtils.IsGenericTitle(title, symbols.Select(s => s.Item1.Symbol)));

                    var displayBlanks = chartObject?.Chart?.DisplayBlanksAs;
                    // Maps the chart's blank-cell display: zero gives Zero, interpolated gives
                    // Interpolate, and any other value, including no chart, gives Empty.
                    dlg.EmptyValuesHandlingStrategy = displayBlanks == XlDisplayBlanksAs.xlZero ? ChartEmptyValuesHandlingStrategy.Zero :
                        displayBlanks == XlDisplayBlanksAs.xlInterpolated ? ChartEmptyValuesHandlingStrategy.Interpolate :
                        ChartEmptyValuesHandlingStrategy.Empty;

                    if (dlg.CurveDatesInSeparateRow)
                    {
                        // The curve dates start one row and one column in from the location. They
                        // run along a row in horizontal layout and down a column in vertical
                        // layout.
                        var curveDatesCell = location.Offset[1, 1];
                        var curveDatesRange = dlg.Options.QuotesDirection == QuotesDirection.Horizontal
                            ? curveDatesCell.Resize[1, numberOfCurrentResultLeafs]
                            : curveDatesCell.Resize[numberOfCurrentResultLeafs, 1];

                        // The cast with as yields null for any non-string value, so SetDateFormats
                        // can receive null formats.
                        var format = curveDatesRange.NumberFormat as string;
                        var localFormat = curveDatesRange.NumberFormatLocal as string;
                        dlg.SetDateFormats(format, localFormat);
                    }
                }

                dlg.Options.FirstTime = !tableInfoExists;
                InsertChartInfo chartInfo = null;
                // A new table looks for a free data area, and an existing one looks in its chart
                // area. This matches the flag just set.
                ChartInserter.SheetAreaPosition areaPosition = dlg.Options.FirstTime
                    ? ChartInserter.SheetAreaPosition.Data
                    : ChartInserter.SheetAreaPosition.Chart;
                var result2 = ShowDialogWithOverlaps(dlg, location, tableRange, loc =>
                    {
                        var info = new ForwardCurveAndMatrixInfo() {Options = new InsertQuoteOptions()};
                        PropertyStore.Load(info, Utilities.SaveState(dlg));

                        return ForwardCurveTableReader.From(loc, info);
                    }, loc => dlg.ShowChart && ChartInserter.TryGetChartInfo(loc, dlg.ChartName, areaPosition, out chartInfo) ? chartInfo.DataPosition : loc);
                SaveRecentSymbols(dlg, result2);

                if (result2.GetValueOrDefault())
                {
                    __insertTimeSeriesOptions.Precision = __insertQuoteOptions.Precision;

                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertForwardCurve"))
                    {
                        if (tableInfoExists)
                        {
                            app.Selection.ClearContents();
                            // When the chart option has been turned off, the old chart is deleted
                            // and its name cleared, so the new settings refer to no chart.
                            if (!dlg.ShowChart)
                            {
                                chartObject?.Delete();
                                dlg.ChartName = null;
                            }
                        }
                        location.Select();

                        var (curveDateFormat, curveDateFormatLocal) = dlg.GetDateFormats();

                        var settings = new ForwardCurveInsertSettings
                        {
                            Description = dlg.Description,
                            ChartName = dlg.ChartName,
                            ChartTitle = dlg.ChartTitle,
                            EmptyValuesHandlingStrategy = dlg.EmptyValuesHandlingStrategy,
                            CurveDatesInSeparateRow = dlg.CurveDatesInSeparateRow,
                            CurveDateFormat = curveDateFormat,
                            CurveDateFormatLocal = curveDateFormatLocal,
                            DateFormatType = dlg.DateFormatType,
                            DisplayDates = dlg.DisplayDates,
                            AlwaysShowLastSettle = dlg.ShowLastSettle,
                            SkipWeekends = dlg.SkipWeekends,
                            StaticBehavior = dlg.StaticData,
                            MarkStatic = dlg.MarkStaticData,
                            TimeSeriesOrder = dlg.TimeSeriesOrder,
                            BlanksStrategy = dlg.BlanksStrategy,
                            RefreshStamp = (dlg.StaticData == StaticDataBehavior.Dynamic ? default(DateTime?) : DateTime.UtcNow)
                        };

                        // chartInfo is the value captured by the location provider during the
                        // overlap check, and may be null.
                        var insertResult = new Lazy<InsertResult>(() => InsertHelpers.InsertForwardCurveData(
                            location,
                            dlg.Options,
                            dlg.Symbols,
                            dlg.ExpirationDates,
                            settings,
                            chartInfo));

                        Insert(app, insertResult, title: "Inserting Forward Curve table", message: "Loading Curve data");
                    }
                }

                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = tableInfoExists
                };
            }
        }

        /// <summary>
        /// Opens the curve series dialog and writes a curve series table, with an optional chart.
        /// The dialog stays in first-time mode unless an existing table's state was restored. After
        /// confirmation, both date formats are set to the local long date format and the chart is
        /// removed if it has been turned off.
        /// </summary>
        public static TableInsertionResult InsertCurveSeries(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Curve Series"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;

                // FirstTime starts as true and is set to false only after the saved state has been
                // restored.
                var dlg = InitializeWindow(new InsertCurveSeriesWindow(connections) {FirstTime = true}, app);
                dlg.Preferences = Settings.CurveSeriesSettings.Preferences;
                dlg.Sheet = sheet;

                Microsoft.Office.Interop.Excel.ChartObject chartObject = null;
                Microsoft.Office.Interop.Excel.Range tableRange = null;
                string options;
                if (TableFinder.TryGetCurveSeriesInfo(location, out options))
                {
                    try
                    {
                        dlg.RestoreState(options);
                        dlg.FirstTime = false;

                        chartObject = sheet.GetChartObjects().FirstOrDefault(x => x.Name == dlg.ChartName);
                        int numberOfCurrentResultLeafs = dlg.NumberOfResults;

                        var symbols = new SymbolCollector(location)
                            .CollectCurveSeriesSymbols(dlg.Frequency, dlg.Preferences, numberOfCurrentResultLeafs);
                        dlg.AddSymbols(symbols);

                        // Rows are the dates, plus one for the ticker header and one more when the
                        // curve dates have their own row. Columns are the result symbols. In
                        // horizontal layout the two counts are swapped before the range is built.
                        int numberOfCurrentRows = dlg.NumberOfDates
                                                  + (dlg.Preferences.ColumnDisplay == ColumnDisplay.Ticker ? 1 : 0);
                        if (dlg.Preferences.CurveDatesInSeparateRow)
                            numberOfCurrentRows++;

                        if (dlg.Preferences.QuotesDirection == QuotesDirection.Horizontal)
                        {
                            LayoutUtils.Swap(ref numberOfCurrentResultLeafs, ref numberOfCurrentRows);
                        }

                        tableRange = sheet.Range[location, location.Offset[numberOfCurrentRows, numberOfCurrentResultLeafs]];
                        tableRange.Select();
                        existingTable = true;

                        var title = ChartTitleUtils.GetTitle(chartObject?.Chart);
                        // A missing or generic title makes the dialog set the chart title
                        // automatically. Any other title is kept as the dialog's title.
                        if (string.IsNullOrEmpty(title) ||
                            ChartTitleUtils.IsGenericTitle(title, symbols.Select(s => s.Item1.Symbol)))
                        {
                            dlg.SetChartAutomatically = true;
                        }
                        else
                        {
                            dlg.ChartTitle = title;
                        }
                    }
                    catch (Exception)
                    {
                        // Something went wrong with getting the existing table; carry on.
                    }
                }

                InsertChartInfo chartInfo = null;
                // The chart lookup area depends on whether an existing table was restored, not on
                // the dialog's FirstTime flag.
                ChartInserter.SheetAreaPosition areaPosition = existingTable
                    ? ChartInserter.SheetAreaPosition.Chart
                    : ChartInserter.SheetAreaPosition.Data;
                var result2 = ShowDialogWithOverlaps(dlg, location, tableRange, loc =>
                    {
                        var tableInfo = new CurveSeriesInfo {Preferences = new CurveSeriesPreferences()};
                        PropertyStore.Load(tableInfo, Utilities.SaveState(dlg));

                        return CurveSeriesTableReader.From(loc, tableInfo);
                    }, loc => dlg.ShowChart && ChartInserter.TryGetChartInfo(loc, dlg.ChartName, areaPosition, out chartInfo) ? chartInfo.DataPosition : loc);
                SaveRecentSymbols(dlg, result2);

                if (result2.GetValueOrDefault())
                {
                    __insertTimeSeriesOptions.Precision = __insertQuoteOptions.Precision;

                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertCurveSeries"))
                    {
                        if (existingTable)
                        {
                            app.Selection.ClearContents();
                            if (!dlg.ShowChart)
                            {
                                chartObject?.Delete();
                                dlg.ChartName = null;
                            }
                        }

                        location.Select();

                        // Both the plain and the local date formats come from the same local long
                        // date format helper.
                        var dateFormat = ExcelDateFormatting.GetLocalLongDateFormat() ;
                        var localizedDateFormat = ExcelDateFormatting.GetLocalLongDateFormat();

                        var settings = new ForwardCurveInsertSettings
                        {
                            Description = dlg.Description,
                            ChartName = dlg.ChartName,
                            ChartTitle = dlg.ChartTitle,
                            EmptyValuesHandlingStrategy = dlg.ChartEmptyValuesHandlingStrategy,
                            CurveDateFormat = dateFormat,
                            CurveDateFormatLocal = localizedDateFormat,
                            DisplayDates = true,
                            SkipWeekends = dlg.Preferences.SkipWeekends,
                            BlanksStrategy = dlg.Preferences.BlanksStrategy,
                            TimeSeriesOrder = dlg.Preferences.TimeLineOrder,
                            CurveDatesInSeparateRow = dlg.Preferences.CurveDatesInSeparateRow,
                            StaticBehavior = dlg.Preferences.StaticData,
                            MarkStatic = dlg.Preferences.MarkStaticData
                        };

                        // The insertion receives the dialog's FirstTime flag, the current UTC time
                        // as its last update time, and the chartInfo captured during the overlap
                        // check.
                        var insertResult = new Lazy<InsertResult>(() =>
                            InsertHelpers.InsertCurveSeriesData(location, dlg.Frequency, firstTime: dlg.FirstTime, preferences: dlg.Preferences,
                                expirationDates: dlg.ExpirationDates, symbolsData: dlg.SymbolsData, settings: settings, lastUpdateTime: DateTime.UtcNow, chartInfo: chartInfo));

                        Insert(app, insertResult, title: "Data insertion in progress", message: "Inserting Curve");
                    }
                }

                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Opens the general table dialog and writes a table built by TableLayoutManager through
        /// ExcelInserter. All the work runs in one try block: any failure goes to the crash
        /// reporter and returns InsertionFailed. The finally block saves settings and clears the
        /// dialog's symbols on every path.
        /// </summary>
        public static TableInsertionResult InsertTable(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Table"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                InsertTableWindow dlg = null;
                bool existingTable = false;
                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;

                try
                {
                    MarkerData markerData;
                    // A table marker at the location gives the row and column counts, direction
                    // and formatting flags of an existing table.
                    if (TableFinder.TryGetMarker(location, out markerData))
                    {
                        // Collect the formulas
                        var gatherer = new SymbolCollector(location);
                        // The existing formulas, row keys and key field are read from the sheet
                        // and passed to the dialog constructor.
                        var formulas = gatherer.CollectTableFormulas(markerData);
                        var keys = gatherer.CollectTableKeys(markerData.NumberOfRows, markerData.QuotesDirection);
                        var keyField = gatherer.GetKeyField(markerData.QuotesDirection);

                        // Rows are the data rows plus one header row. In horizontal layout the
                        // counts are swapped.
                        int numberOfCurrentRows = markerData.NumberOfRows + 1;
                        int numberOfCurrentColumns = markerData.NumberOfColumns;
                        if (markerData.QuotesDirection == QuotesDirection.Horizontal)
                        {
                            LayoutUtils.Swap(ref numberOfCurrentColumns, ref numberOfCurrentRows);
                        }

                        existingTable = true;
                        cloneOfTableRange = sheet.Range[location, location.Offset[numberOfCurrentRows, numberOfCurrentColumns]];
                        cloneOfTableRange.Select();

                        // The marker's direction, refresh, formatting and blanks settings are
                        // written into the stored table preferences, so they become the defaults
                        // that are saved.
                        var p = Settings.TableSettings.Preferences;
                        p.QuotesDirection = markerData.QuotesDirection;
                        p.IncludeInRefresh = markerData.IncludeInRefresh;
                        p.KeepExistingFormatting = markerData.KeepExistingFormatting;
                        p.BlanksStrategy = markerData.BlanksStrategy;

                        dlg = InitializeWindow(new InsertTableWindow(connections, app, formulas, keyField, keys, p), app);
                    }
                    else
                    {
                        dlg = InitializeWindow(new InsertTableWindow(connections, app), app);
                    }

                    // Both paths then give the dialog the stored table preferences.
                    dlg.Preferences = Settings.TableSettings.Preferences;

                    var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange, loc =>
                        CurveTableReader.From(loc, dlg.TableData.MarkerData));
                    SaveRecentSymbols(dlg, result2);

                    if (result2.GetValueOrDefault())
                    {
                        TableData tableData = dlg.TableData;
                        HashSet<string> savedFieldSets = new HashSet<string>();
                        foreach (var symbol in tableData.Symbols)
                        {
                            string fieldSetId = symbol.FieldSetId;
                            IEnumerable<string> fields = symbol.Fields;
                            // Only the first symbol with a given non-empty field set id and at
                            // least one field stores its field list, joined with commas, under
                            // that id. Later symbols with the same id are skipped.
                            if (!string.IsNullOrEmpty(fieldSetId) && fields.Any() && savedFieldSets.Add(fieldSetId))
                            {
                                StoreKeys.TableFields.SetValue(fieldSetId, string.Join(",", fields));
                            }
                        }

                        using (new CalculationDisabler(app, extraCaution: false, caller: "InsertTable"))
                        {
                            if (existingTable) app.Selection.ClearContents();
                            location.Select();

                            // When existing formatting is not kept and at least one symbol has
                            // fields, UglyAutoFitHack.Insert is given one sample text per symbol.
                            // Each text is its description, a line break, and 31 Dec 2999 in the
                            // current culture's short date pattern.
                            if (!tableData.MarkerData.KeepExistingFormatting)
                            {
                                if (tableData.Symbols.SelectMany(symbol => symbol.Fields ?? Enumerable.Empty<string>()).Any())
                                {
                                    UglyAutoFitHack.Insert(location,
                                        tableData.Symbols.Select(s => s.Description + "\n" +
                                                                      new DateTime(2999, 12, 31).ToString(CultureInfo
                                                                          .CurrentCulture.DateTimeFormat.ShortDatePattern)),
                                        tableData.MarkerData.QuotesDirection);
                                }
                            }

                            var layoutManager = new TableLayoutManager(location, tableData);
                            var inserter = new ExcelInserter(location, layoutManager, false);
                            // The insertion keeps the marker's formatting flag. The other
                            // arguments are fixed.
                            var insertResult = new Lazy<InsertResult>(() => inserter.Insert(tableData.MarkerData.KeepExistingFormatting,
                                false, options: null));
                            Insert(app, insertResult, title: "Data insertion in progress", message: "Fetching Table Data");
                        }
                    }

                    return new TableInsertionResult(TableInsertionStatus.Success)
                    {
                        DialogResult = result2,
                        OpenedExistingTable = existingTable
                    };
                }
                catch (Exception ex)
                {
                    // The report call receives the exception and true. The returned result carries
                    // the message and the existing-table flag, but no dialog result.
                    __reporter.QuickReport(ex, true);
                    return new TableInsertionResult(TableInsertionStatus.InsertionFailed)
                    {
                        Error = ex.Message,
                        OpenedExistingTable = existingTable
                    };
                }
                finally
                {
                    __storage.SaveUserSettings();
                    dlg?.ClearSymbols();
                }
            }
        }

        /// <summary>
        /// Opens the calendars dialog and writes a calendars table. An existing table's marker data
        /// rebuilds the dialog options, and its distinct calendar names preselect the calendars. A
        /// new table starts from the stored calendar preferences.
        /// </summary>
        public static TableInsertionResult InsertCalendars(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Calendars"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable;
                CalendarMarkerData options;
                // The marker data is read only when a calendar table is found, and it supplies the
                // window options below.
                existingTable = TableFinder.TryGetCalendarInfo(location, out options);

                InsertCalendarsWindow dlg;
                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;
                if (existingTable)
                {
                    Worksheet parentSheet = location.Parent;

                    // The reader gives both the calendar names currently in the table and the
                    // table's range. That range becomes both the excluded overlap range and the
                    // selection cleared later.
                    CalendarsTableReader reader = CalendarsTableReader.From(location);
                    string[] currentCalendarsNames = reader.GetCalendarNames().Cast<string>()
                        .Distinct().ToArray();

                    cloneOfTableRange = reader.TableRange;
                    reader.TableRange.Select();

                    var PastCalendarsOptions = Settings.CalendarsStorage;

                    // Dialog options rebuilt from the saved marker: type, description and relative
                    // flags, start and end dates with their cells, and the header placement.
                    CalendarsWindowOptions recentOptions = new CalendarsWindowOptions
                    {
                        SelectedType = options.Type,
                        ShowDescriptions = options.ShowDescriptions,
                        ShowRelative = options.ShowRelative,
                        StartDate = options.Start,
                        StartDateCell = options.StartDateCell,
                        EndDate = options.End,
                        EndDateCell = options.EndDateCell,
                        FieldsHeaderPlace = options.FieldsPlace,
                    };

                    dlg = InitializeWindow(new InsertCalendarsWindow(connections.MarketConnection,
                        currentCalendarsNames, recentOptions), app);
                }
                else
                {
                    dlg = InitializeWindow(new InsertCalendarsWindow(connections.MarketConnection,
                        currentCalendars: new string[] {}, options: Settings.CalendarsStorage.Preferenes), app);
                }

                // The new range is measured from the marker data of the dialog's current calendar
                // data.
                var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange,
                    loc => CalendarsTableReader.From(loc, dlg.CalendarData.MarkerData));

                if (result2.GetValueOrDefault())
                {
                    CalendarData data = dlg.CalendarData;

                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertCalendars"))
                    {
                        if (existingTable) app.Selection.ClearContents();

                        location.Select();

                        var layoutManager = new CalendarLayoutManager(location, data);
                        var inserter = new ExcelInserter(location, layoutManager, false);
                        var insertResult = new Lazy<InsertResult>(() => inserter.Insert(false, false, options: null));
                        Insert(app, insertResult, title: "Inserting Calendars table", message: "Loading Calendars data");
                    }
                }

                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult        = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Opens the symbol properties dialog and writes a grid of property codes against symbols.
        /// An existing table is read back from its header cells to recover the codes, the symbols
        /// and the direction. The columns are auto-fitted after insertion, and the chosen direction
        /// is stored.
        /// </summary>
        public static TableInsertionResult InsertSymbolProperties(ConnectionSet connections, Microsoft.Office.Interop.Excel.Range location)
        {
            using (new Tracer("Symbol Properties"))
            {
                Application app;
                Worksheet sheet;
                TableInsertionResult result;
                if (!VerifyTableLocation(location, out app, out sheet, out result)) return result;

                bool existingTable = false;
                var propertyCodes = new List<string>();
                var symbols = new List<string>();
                // Starts from the stored direction. An existing table's own direction replaces it.
                var direction = Settings.SymbolPropertiesSettings.Preferences.QuotesDirection;
                Microsoft.Office.Interop.Excel.Range cloneOfTableRange = null;

                try
                {
                    int numberOfCurrentColumns, numberOfCurrentRows;
                    QuotesDirection existingTableDirection;
                    if (TableFinder.TryGetSymbolPropertiesInfo(
                        location, out numberOfCurrentColumns, out numberOfCurrentRows, out existingTableDirection))
                    {
                        direction = existingTableDirection;

                        Microsoft.Office.Interop.Excel.Range propertyCodesRange, symbolsRange;
                        // Horizontal layout with location at A1, 3 codes and 2 symbols: the codes
                        // sit in B1:D1, the symbols in A2:A3, and the table in A1:D3. Vertical
                        // layout uses the transposed positions.
                        if (existingTableDirection == QuotesDirection.Horizontal)
                        {
                            propertyCodesRange = sheet.Range[location.Offset[0, 1], location.Offset[0, numberOfCurrentColumns]];
                            symbolsRange = sheet.Range[location.Offset[1, 0], location.Offset[numberOfCurrentRows, 0]];
                            cloneOfTableRange = sheet.Range[location, location.Offset[numberOfCurrentRows, numberOfCurrentColumns]];
                        }
                        else
                        {
                            propertyCodesRange = sheet.Range[location.Offset[1, 0], location.Offset[numberOfCurrentColumns, 0]];
                            symbolsRange = sheet.Range[location.Offset[0, 1], location.Offset[0, numberOfCurrentRows]];
                            cloneOfTableRange = sheet.Range[location, location.Offset[numberOfCurrentColumns, numberOfCurrentRows]];
                        }

                        if (numberOfCurrentColumns > 0)
                        {
                            // The code cells are read through Formula, not Value, and each is
                            // parsed into a symbol. Empty results are dropped.
                            foreach (var pc in GetStringsFromRangeResults(propertyCodesRange.Formula))
                            {
                                var pcValue = FormulaParser.ParseSymbolFromDescription(pc);
                                if (!string.IsNullOrEmpty(pcValue))
                                    propertyCodes.Add(pcValue);
                            }
                        }

                        // Symbols are read from the cell values. Only string cells are kept.
                        if (numberOfCurrentRows > 0)
                            symbols.AddRange(GetStringsFromRangeResults(symbolsRange.Value));

                        cloneOfTableRange.Select();
                        existingTable = true;
                    }
                }
                catch
                {
                    // most likely no data in loc
                }

                // The dialog is built after detection because its constructor takes the recovered
                // codes, symbols and direction.
                var dlg = InitializeWindow(new InsertSymbolProperties(connections, propertyCodes, symbols, direction), app);
                var result2 = ShowDialogWithOverlaps(dlg, location, cloneOfTableRange, loc =>
                    {
                        var data = dlg.TableData;
                        // The new range is sized from the dialog's property count, data count and
                        // direction.
                        return SymbolPropertiesTableReader.From(loc, data.Properties.Count, data.Data.Count, dlg.QuotesDirection);
                    }
                );
                SaveRecentSymbols(dlg, result2);


                if (result2.GetValueOrDefault())
                {
                    using (new CalculationDisabler(app, extraCaution: false, caller: "InsertSymbolProperties"))
                    {
                        if (existingTable) app.Selection.ClearContents();
                        location.Select();

                        SymbolPropertiesTableData data = dlg.TableData;
                        var insertResult = new Lazy<InsertResult>(() =>
                        {
                            // Formatting is applied unless the user keeps the existing formatting.
                            var layoutManager = new SymbolPropertiesLayoutManager(data, setFormatting: !dlg.KeepExistingFormatting,
                                direction: dlg.QuotesDirection);
                            var inserter = new ExcelInserter(location, layoutManager, interactive: false);
                            return inserter.Insert(false, false, options: null);
                        });
                        Insert(app, insertResult, title: "Data insertion in progress", message: "Fetching Symbol Properties");

                        // Auto-fits the columns of the range from location to Offset[property
                        // count, total symbol property count].
                        sheet.Range[location, location.Offset[data.Properties.Count, data.TotalSymbolPropertiesCount]].Columns
                            .AutoFit();

                        // The direction chosen in the dialog becomes the stored default, and the
                        // save below persists it.
                        Settings.SymbolPropertiesSettings.Preferences.QuotesDirection = dlg.QuotesDirection;
                    }
                }

                __storage.SaveUserSettings();

                return new TableInsertionResult(TableInsertionStatus.Success)
                {
                    DialogResult = result2,
                    OpenedExistingTable = existingTable
                };
            }
        }

        /// <summary>
        /// Checks in order: location present, then application, then sheet. The out parameters are
        /// assigned on every path. result is null only on success, and app and sheet may already be
        /// set when a later check fails.
        /// </summary>
        private static bool VerifyTableLocation(Microsoft.Office.Interop.Excel.Range location,
            out Application app, out Worksheet sheet, out TableInsertionResult result)
        {
            // Local helper that builds an InvalidLocation result carrying the given message.
            TableInsertionResult Error(string err) => new TableInsertionResult(TableInsertionStatus.InvalidLocation)
            {
                Error = err
            };

            if (location == null)
            {
                app = null;
                sheet = null;
                result = Error("Table location not provided.");
                return false;
            }

            app = location.Application;
            sheet = location.Worksheet;

            if (app == null)
            {
                result = Error("Invalid table location - missing application.");
                return false;
            }

            if (sheet == null)
            {
                result = Error("Invalid table location - missing sheet.");
                return false;
            }

            result = null;
            return true;
        }

        /// <summary>
        /// Builds a TableInfo from saved option text. The history and chart readers use it to
        /// measure a new table.
        /// </summary>
        private static TableInfo LoadTableInfoFrom(string options)
        {
            TableInfo info = new TableInfo();
            PropertyStore.Load(info, options);
            return info;
        }

        /// <summary>
        /// Shows an insertion dialog and warns before existing content would be overwritten. When
        /// the user confirms, a Closing handler measures the new table's range with the reader
        /// provider and removes the range of the table being replaced. If non-blank cells remain,
        /// the user must accept them in an overlap viewer. Otherwise the close is cancelled and the
        /// dialog is shown again. It returns true for confirm, false for cancel and null for any
        /// other result.
        /// </summary>
        private static bool? ShowDialogWithOverlaps<TWindow>(TWindow window, Microsoft.Office.Interop.Excel.Range location, Microsoft.Office.Interop.Excel.Range currentTableRange,
            Func<Microsoft.Office.Interop.Excel.Range, TableReader> newTableReaderProvider,
            Func<Microsoft.Office.Interop.Excel.Range, Microsoft.Office.Interop.Excel.Range> locationProvider = null)
            where TWindow : Window, ITableInserter
        {
            if (window == null) throw new ArgumentNullException(nameof(window));
            if (newTableReaderProvider == null) throw new ArgumentNullException(nameof(newTableReaderProvider));

            var app = location.Application;

            // A new handler is attached on each call. The dialog is a fresh window each time, so
            // handlers do not pile up.
            window.Closing += (sender, args) =>
            {
                if (window.InsertionDialogResult != InsertTableDialogResult.ConfirmButton) return;

                // compute the cells which would be overwritten if the user chooses to continue with the insertion
                var insertLoc = locationProvider == null ? location : locationProvider(location);
                var newTableRange = newTableReaderProvider(insertLoc).TableRange;
                // Cells already held by the table being replaced are removed from the check. With
                // no current table, the whole new range is checked.
                var overlaps = currentTableRange == null
                    ? newTableRange
                    : ExcelRangeOperations.Difference(app, newTableRange, currentTableRange);

                var contents = overlaps?.GetNonBlankCells() ?? Enumerable.Empty<Microsoft.Office.Interop.Excel.Range>();

                if (contents.Any())
                {
                    // The dialog is hidden while the viewer is shown, so only one modal window is
                    // visible.
                    window.Hide();

                    // Confirmation "moment"
                    var viewer = InitializeWindow(new TableOverlapsViewer(overlaps)
                        { Title = "TorriRix ExcelTools - Table overwrite" }, app);
                    viewer.ShowDialog();
                    // Any viewer result other than Overwrite cancels the close and shows the
                    // insertion dialog again, so the user can change the settings.
                    if (viewer.PromptResult != OverlappingCellsPromptResult.Overwrite)
                    {
                        args.Cancel = true;
                        window.ShowInsertionDialog();
                    }
                }
            };

            var result = window.ShowInsertionDialog();
            // Callers read this with GetValueOrDefault, so a null result counts as not confirmed.
            switch (result)
            {
                case InsertTableDialogResult.CancelButton:
                    return false;

                case InsertTableDialogResult.ConfirmButton:
                    return true;
            }

            return null;
        }

        /// <summary>
        /// Excel returns a plain value for a single cell and an object[,] for several. OfType
        /// enumerates the array row by row and keeps only strings, so {"a", 5, "b"} gives ["a",
        /// "b"]. A single non-string value gives an empty list.
        /// </summary>
        private static List<string> GetStringsFromRangeResults(object strings)
        {
            var list = new List<string>();
            if (strings is string single)
            {
                list.Add(single);
            }
            else if (strings is object[,] values)
            {
                list.AddRange(values.OfType<string>());
            }
            return list;
        }

        /// <summary>
        /// Forces the Lazy, which runs the fetch, and passes the result to Inserter.Insert with a
        /// progress display. A NotEnoughSpaceException shows its own message. Any other exception
        /// shows a fixed message. Both are rethrown, so the caller's catch and finally blocks still
        /// run.
        /// </summary>
        private static void Insert(Application app, Lazy<InsertResult> insertResult, string title, string message)
        {
            try
            {
                var actualInsertResult = insertResult.Value;
                Inserter.Insert(app, actualInsertResult, showProgress: true, title, message);
            }
            catch (NotEnoughSpaceException ex)
            {
                ShowInfoDialog(app, ex.Message);
                throw;
            }
            catch
            {
                ShowInfoDialog(app, "ExcelTools was unable to insert history data.");
                throw;
            }
        }

        private static void ShowInfoDialog(Application application, string message)
        {
            // A null application gives a null handle, and the box is then shown without an owner.
            ShowMessageBox(
                application?.Hwnd,
                text: message,
                caption: "TorriRix ExcelTools",
                buttons: MessageBoxButtons.OK,
                icon: MessageBoxIcon.Information);
        }

        private static DialogResult ShowMessageBox(Application app, string text, string caption,
            MessageBoxButtons? buttons = null, MessageBoxIcon? icon = null, MessageBoxDefaultButton? defaultButton = null)
            => ShowMessageBox(app?.Hwnd, text, caption, buttons, icon, defaultButton);

        /// <summary>
        /// Uses the window with the given handle as owner when NativeWindow.FromHandle finds one.
        /// Otherwise the box is shown without an owner. Missing buttons default to OK and a missing
        /// icon to None, and the overload with a default button is used only when one is given.
        /// </summary>
        private static DialogResult ShowMessageBox(int? ownerWindowHandle,
            string text, string caption,
            MessageBoxButtons? buttons = null, MessageBoxIcon? icon = null,
            MessageBoxDefaultButton? defaultButton = null)
        {
            if (ownerWindowHandle != null)
            {
                var owner = NativeWindow.FromHandle(new IntPtr(ownerWindowHandle.Value));
                if (owner != null)
                {
                    if (defaultButton == null)
                        return MessageBox.Show(owner, text, caption, buttons ?? MessageBoxButtons.OK, icon ?? MessageBoxIcon.None);

                    return MessageBox.Show(owner, text, caption, buttons ?? MessageBoxButtons.OK,
                        icon ?? MessageBoxIcon.None, defaultButton.Value);
                }
            }

            if (defaultButton == null)
                return MessageBox.Show(text, caption, buttons ?? MessageBoxButtons.OK, icon ?? MessageBoxIcon.None);

            return MessageBox.Show(text, caption, buttons ?? MessageBoxButtons.OK,
                icon ?? MessageBoxIcon.None, defaultButton.Value);
        }

        /// <summary>
        /// In the quote layout the cell holds a GvQuote call wrapping the chain formula. The regex
        /// extracts the inner formula and prefixes "=". If the regex does not match, null is passed
        /// to the parser. Each argument expression is evaluated on the sheet and converted to text.
        /// </summary>
        private static OptionChainFormula ParseOptionChainFormula(Worksheet sheet, string formula, bool isQuote)
        {
            // option chain formula is not just a single formula. e.g.
            // =TorriRix.ExcelTools.GvQuote("CL1","ESUB","ESUB");IF(GvField("LastSize")="";"";"LastSize");IF(GvField("LastSize")="";"";"LastSize");"" ,"0x01 0x05 0x07","52765511-EEB6-437D-B76E-505880DEC976");=TorriRix.ExcelTools.GvOptionChain("CL1","ESUB","","OTC 30 12",0,1,0,"","22-06-2011","","05",",4521%,2525.5,F,A");

            // for quotes are using the following format
            // =TorriRix.ExcelTools.GvQuote("CL1","ESUB","ESUB"); ....= GvOptionChain....
            string formulaToParse = formula;

            if (isQuote)
            {
                var match = _quoteFormulaRegex.Match(formula);
                formulaToParse = match.Success ? "=" + match.Groups["optionFormula"].Value : null;
            }

            return FormulaParser.ParseOptionChain(formulaToParse, p => Convert.ToString(ExcelUtilities.Evaluate(p, sheet)));
        }

        /// <summary>
        /// Tables flagged as old are read with ExtractOldSymbols, which uses only the preferences.
        /// Newer ones use the counts, chart type and legacy preferences.
        /// </summary>
        private static IEnumerable<SymbolData> CollectSymbols(Microsoft.Office.Interop.Excel.Range location,
            IHistoryOptions historyOptions, int numberOfSymbols, int numberOfFields, ChartType? chartType,
            bool isOlderVersion, LegacyPreferences legacyPreferences)
        {
            var collector = new SymbolCollector(location);
            if (isOlderVersion) return collector.ExtractOldSymbols(historyOptions.Preferences, legacyPreferences);
            return collector.Collect(historyOptions, numberOfSymbols, numberOfFields, chartType, legacyPreferences);
        }

        /// <summary>
        /// Does nothing when the dialog has no element tagged "Sidebar". Otherwise it saves the
        /// frequent symbols, the entries whose pin state changed, split into pinned and unpinned,
        /// and the entries deleted in the sidebar.
        /// </summary>
        private static void SaveRecentSymbols(Window dialog, bool? success)
        {
            var sidebar = dialog.FindChildByTagRecursive<RecentSymbolsSidebarWrapper>("Sidebar");
            if (sidebar != null)
            {
                var frequentSymbols = GetFrequentSymbols(dialog, success);
                var symbols = sidebar.Symbols;
                var deletedSymbols = sidebar.DeletedSymbols;

                // These are lazy queries, so the sidebar lists are read when RecentSymbols.Save
                // enumerates them.
                var pinned = symbols.Where(x => x.Pinned && x.Changed).Select(x => x.Leaf.Symbol);
                var unpinned = symbols.Where(x => !x.Pinned && x.Changed).Select(x => x.Leaf.Symbol);
                var unpinnedToDelete = deletedSymbols.Select(x => x.Leaf.Symbol);
                
                RecentSymbols.Save(frequentSymbols, pinned, unpinned, unpinnedToDelete);
            }
        }

        /// <summary>
        /// Returns symbols only after a confirmed insertion. Each known window type supplies its
        /// symbols its own way, and any other window gives none. Matrix and moneyness windows give
        /// at most one symbol, and none when no symbol is selected.
        /// </summary>
        private static IEnumerable<string> GetFrequentSymbols(Window dialog, bool? success)
        {
            if (success != true)
                return Enumerable.Empty<string>();

            switch (dialog)
            {
                case InsertQuoteWindow quote:
                    return quote.ResultLeafs.Select(x => x.Leaf.Symbol);

                case InsertOptionsWindow options:
                    return options.ResultLeafs.Select(x => x.Leaf.Symbol);

                case InsertChartWindow chart:
                    return chart.MakeHistoryOptions().Symbols.Select(x => x.Symbol);

                case InsertTimeSeriesWindow history:
                    return history.MakeHistoryOptions().Symbols.Select(x => x.Symbol);

                case InsertForwardCurveWindow forwardCurve:
                    return forwardCurve.Symbols.Select(x => x.Leaf.Symbol);

                case InsertCurveSeriesWindow curveSeries:
                    return curveSeries.SymbolsModel.Symbols.Select(x => x.Leaf.Symbol);

                case InsertMatrixWindow matrix:
                    return matrix.SelectedSymbol == null ? Enumerable.Empty<string>() : new List<string> { matrix.SelectedSymbol.Leaf.Symbol };

                case InsertMoneynessWindow moneyness:
                    return moneyness.Symbol == null ? Enumerable.Empty<string>() : new List<string> { moneyness.Symbol.Leaf.Symbol };

                case InsertTableWindow table:
                    return table.TableData.Symbols.Select(s => s.Symbol).ToList();
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Makes the Excel window the owner, sets the startup position, attaches telemetry, and
        /// returns the same window so the call can wrap a constructor.
        /// </summary>
        private static TWindow InitializeWindow<TWindow>(TWindow window, Application app,
            WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterOwner)
            where TWindow : Window
        {
            SetupAppOwnership(window, app, windowStartupLocation);
            SetupTelemetryLogger(window);
            return window;
        }

        /// <summary>
        /// Clears the contents of the current selection only when flag is true.
        /// </summary>
        private static void ClearSelectionContentsIf(bool flag, Application app)
        {
            if (flag)
            {
                app.Selection.ClearContents();
            }
        }

        private static void SetupAppOwnership(Window window, Application app,
            WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterOwner)
        {
            // With no window or no application, the method returns before the startup location is
            // set.
            if (window == null || app == null)
                return;

            var handle = app.Hwnd;

            // Excel reports a zero handle when it cannot give one. The window then gets no owner,
            // but its startup location is still set below.
            if (handle == 0)
            {
                __trace.TraceWarning("Attempt to set up window ownership failed - unable to obtain applications handle.");
            }
            else
            {
                // Setting the owner through WindowInteropHelper ties the WPF window to the Excel
                // window, which CenterOwner then centres on.
                new WindowInteropHelper(window).Owner = new IntPtr(handle);
                __trace.TraceVerbose($"Successfully claimed window ownership - handle (${handle})");
            }

            window.WindowStartupLocation = windowStartupLocation;
        }

        /// <summary>
        /// Attaches the data source telemetry logger to the window and records an event carrying
        /// the window title. Any exception is logged and swallowed, so telemetry setup never stops
        /// a dialog from opening.
        /// </summary>
        private static void SetupTelemetryLogger(Window window)
        {
            try
            {
                window.SetTelemetryLogger(DataSourceManager.Instance.TelemetryLogger);

                var telemetry = DataSourceManager.Instance?.TelemetryLogger;

                if (telemetry == null)
                {
                    __trace.TraceInformation("Telemetry logger undefined.");
                    return;
                }

                telemetry.Trace(new ActionOutcomeEvent
                {
                    Data = new { window.Title }
                });
            }
            catch (Exception ex)
            {
                __trace.TraceError($"Failed to setup telemetry  due to {ex}");
            }
        }

        /// <summary>
        /// Replaces the stored default currency and unit conversions with the given pairs, then
        /// persists all user settings at once.
        /// </summary>
        internal static void SaveUserSettings(IEnumerable<KeyValuePair<string, CurrencyInfo>> currencyConversions,
            IEnumerable<KeyValuePair<string, UnitInfo>> unitConversions)
        {
            var settings = __storage.Settings;

            settings.DefaultCurrencyConversions.ResetWith(currencyConversions);
            settings.DefaultUnitConversions.ResetWith(unitConversions);

            __storage.SaveUserSettings();
        }
    }
}
