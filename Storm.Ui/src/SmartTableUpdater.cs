/*
 * Refreshes a history table or chart that was already written to an Excel sheet below a marker
 * cell. The constructor snapshots the table's block and works out which prefetched dates are new
 * or whether the old date set must be rewritten, then runs the whole refresh at once. For a table,
 * UpdateImpl writes dates, then per-symbol data, trims periods beyond the requested count,
 * refreshes the edge rows, and finally rewrites the marker formula and the aggregate rows. For a
 * chart it also refits the chart to the refreshed block. The table's range is recomputed on each
 * use because every insertion or deletion moves it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data;
using Storm.Layout;
using Point = Storm.Layout.Point;

namespace Storm.Ui
{
    /// <summary>
    /// Each instance does all its work inside the constructor; callers go through the static Update
    /// and never hold the object.
    /// </summary>
    class SmartTableUpdater
    {
        readonly Microsoft.Office.Interop.Excel.Range _cell;
        readonly TableInfo _tableInfo;
        readonly HistoryOptions _historyOptions;
        readonly IList<Microsoft.Office.Interop.Excel.Range> _formulaCells;
        readonly IPreferences _preferences;
        readonly IDateOptions _dateOptions;
        readonly Application _application;
        readonly Worksheet _sheet;
        readonly XlInsertShiftDirection _insertShiftDirection;
        /// <summary>
        /// Table rectangle with header and footer excluded, taken once before any insertion, so
        /// later positioning uses the pre-refresh coordinates.
        /// </summary>
        readonly Rect _block;
        readonly List<DateTime> _allDates;
        /// <summary>
        /// Prefetched dates strictly after LastDate; with LastDate Jan 3 and prefetched Jan 2, Jan
        /// 3, Jan 4, Jan 5 this holds Jan 4 and Jan 5. SkipWhile stops at the first later date, so
        /// this relies on ascending order.
        /// </summary>
        readonly List<DateTime> _newDates;
        readonly bool _olderToNewer;
        readonly bool _symbolsInRows;
        /// <summary>
        /// Non-null only when the stored dates no longer match the prefetched dates in their span;
        /// null switches UpdateDates and GetNumberOfInsertedRows to the append-only mode.
        /// </summary>
        readonly SortedSet<DateTime> _oldDates;
        readonly Microsoft.Office.Interop.Excel.Range _firstDateCell;
        /// <summary>
        /// Date read from each formula cell, indexed in parallel with Symbols, Metadata and
        /// TimeSeries.
        /// </summary>
        readonly DateTime[] _currentDate;
        readonly FormulaFilling[] _formulaFilling;

        /// <summary>
        /// Field order matters: _symbolsInRows, _olderToNewer and _block must be set before
        /// GetFirstDateCell and GetFormulaFilling run, and Update is called last so that it sees
        /// every field.
        /// </summary>
        SmartTableUpdater(Microsoft.Office.Interop.Excel.Range cell, TableInfo tableInfo, HistoryOptions historyOptions, IList<Microsoft.Office.Interop.Excel.Range> formulaCells, SortedSet<DateTime> oldDates)
        {
            {
                _cell = cell;
                _tableInfo = tableInfo;
                _historyOptions = historyOptions;
                _formulaCells = formulaCells;

                _preferences = _historyOptions.Preferences;
                _dateOptions = _historyOptions.DateOptions;

                _application = _cell.Application;
                var sheet = _cell.Parent;
                _sheet = sheet;
                var insertShiftDirection = Utilities.ConvertToInsertShiftDirection(((MutualPreferences)_preferences).QuotesDirection);
                _insertShiftDirection = insertShiftDirection;
                var tableRange = GetTableRange(SkipOptions.Header | SkipOptions.Footer);
                var block = GetTableBlock(tableRange);
                _block = block;
                // Value throws if LastDate is null, so a refresh needs a previously recorded last
                // date.
                var endDate = _dateOptions.LastDate.Value;
                var allDates = _dateOptions.PrefetchedDates.ToList();
                _allDates = allDates;
                var newDates = allDates.SkipWhile(dt => dt <= endDate).ToList();
                _newDates = newDates;
                _olderToNewer = _preferences.Order == TimeSeriesOrder.TopRecent;
                _symbolsInRows = ((MutualPreferences)_preferences).QuotesDirection == QuotesDirection.SymbolsInRows;
                // Reconciliation is only attempted when dates are shown and an old date set was
                // passed.
                if (oldDates != null && oldDates.Count > 0 && _preferences.ShowDates)
                {
                    // Takes the prefetched dates lying between the first and last old date; with
                    // old {1,2,3} and prefetched {1,3} the counts 3 and 2 differ, so the column is
                    // marked as changed.
                    var diff = new SortedSet<DateTime>(_dateOptions.PrefetchedDates.GetViewBetween(oldDates.First(), oldDates.Last()));
                    var changed = oldDates.Count != diff.Count;
                    if (!changed)
                    {
                        // Equal counts can still hide different members, e.g. old {1,2} against
                        // {1,3}; the symmetric difference is empty only when the two sets are
                        // identical.
                        diff.SymmetricExceptWith(oldDates);
                        changed = diff.Count != 0;
                    }
                    if (changed)
                    {
                        _oldDates = oldDates;
                        var firstDateCell = GetFirstDateCell();
                        _firstDateCell = firstDateCell;
                    }
                }

                // Evaluated once up front, before any insertion changes the cells' contents.
                _currentDate = _formulaCells.Select(x => Utilities.GetDateFromFormula(x)).ToArray();
            }
            _formulaFilling = new FormulaFilling[_formulaCells.Count];
            for (var to = _formulaFilling.Length - 1, i = 0; i <= to; i++)
            {
                    _formulaFilling[i] = GetFormulaFilling(_formulaCells[i]);
            }
            
            // The refresh runs here, so constructing the object is the same as performing the
            // update.
            Update();
        }

        public static void Update(Microsoft.Office.Interop.Excel.Range cell, TableInfo tableInfo, HistoryOptions historyOptions, IList<Microsoft.Office.Interop.Excel.Range> formulaCells, SortedSet<DateTime> oldDates)
        {
            new SmartTableUpdater(cell, tableInfo, historyOptions, formulaCells, oldDates);
        }

        void Update()
        {
            // An empty chart name means a plain table; any name sends the refresh through the
            // chart path.
            if (string.IsNullOrEmpty(_tableInfo.ChartName))
            {
                UpdateTable();
            }
            else
            {
                UpdateChart();
            }
        }

        /// <summary>
        /// The inserted and deleted counts depend only on the date lists and
        /// _tableInfo.NumberOfPeriods, which stays unchanged until UpdateStarFormula, so they match
        /// the counts the earlier steps used. With 3 inserted and 1 deleted, NumberOfPeriods grows
        /// by 2.
        /// </summary>
        void UpdateImpl()
        {
            UpdateDates();
            UpdateData();
            DeleteExtraRows();
            InsertFormulas();
            var numberOfInsertedRows = GetNumberOfInsertedRows();
            var numberOfDeletedRows = GetNumberOfDeletedRows();
            var totalChange = numberOfInsertedRows - numberOfDeletedRows;
            UpdateStarFormula(totalChange);
            UpdateExcelAggregations();
        }

        void UpdateTable()
        {
            UpdateImpl();
        }

        void UpdateChart()
        {
            // Every symbol gets the same field list from the options, replacing its previous
            // selection.
            _historyOptions.Symbols.Iter(x =>
            {
                x.SelectedFields.Clear();
                _historyOptions.Fields.Iter(f => x.SelectedFields.Add(f));
            });

            InsertChartInfo info;
            var rangeFitChart = ChartInserter.TryGetChartInfo(_cell, _tableInfo.ChartName, true, out info);
            // When the chart does not fit, the error is logged and the table is left untouched.
            if (!rangeFitChart)
            {
                Trace.TraceError("There is not enough space to insert chart at {0}", _cell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true, Type.Missing]);
                return;
            }
            UpdateImpl();
            // Only the footer is skipped here, so the block handed to the chart includes the
            // header.
            var tableRange = GetTableRange(SkipOptions.Footer);
            var block = GetTableBlock(tableRange);
            info.Block = block;
            info.Type = _tableInfo.ChartType;
            info.Name = _tableInfo.ChartName;
            ChartInserter.Insert(_historyOptions, info);
        }

        void UpdateDates()
        {
            // Nothing to write when there is no old date set to rewrite and no new date.
            if (_oldDates == null && _newDates.Count == 0) return;
            // With an old date set the whole date column is rebuilt from all prefetched dates;
            // otherwise only the new dates are written.
            IRange datesRange = new Column(((_oldDates != null) ? _allDates : _newDates).Select(GetDateCell));
            if (!_olderToNewer) datesRange.Rotate();
            var dateCell = GetDateCell(_block);
            // GetDateCell returns the last date cell (older-to-newer) or the cell just outside the
            // block, and this steps one further in the insert direction to where new slots begin.
            dateCell = dateCell.Next(_insertShiftDirection, 1);
            // Layout positions are zero-based while Excel rows and columns start at 1.
            var position = new Point(dateCell.Row - 1, dateCell.Column - 1);
            datesRange = _symbolsInRows ? datesRange : datesRange.Transpose(position);
            var maker = new FormatMaker(_preferences);
            datesRange.Format = maker.Dates;
            datesRange.Format.NumberFormat = _dateOptions.DateFormat();
            var numberOfInsertedRows = GetNumberOfInsertedRows();
            var numberOfColumns = GetNumberOfColumns();
            // The address is kept as text so that the cell at the same address can be looked up
            // again after the insertion below shifts the existing cells.
            string address = dateCell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
            InsertNewRows(dateCell, numberOfInsertedRows, numberOfColumns);
            dateCell = _sheet.Range[address];
            // When rewriting the old dates in older-to-newer order, writing starts at the earliest
            // date's cell so the whole date column is overwritten.
            if (_firstDateCell != null && _olderToNewer) dateCell = _firstDateCell;
            var layoutManager = new MockLayoutManager(datesRange);
            Insert(dateCell, layoutManager);
        }

        void UpdateData()
        {
            // Relies on _formulaCells, _currentDate, _formulaFilling, Metadata and TimeSeries all
            // sharing the symbol's index.
            _historyOptions.Symbols.Iteri((symbol, symbolIndex) =>
            {
                var anchorCell = _formulaCells[symbolIndex];
                // SkipWhile keeps the symbol's current date itself, so a count above 1 means at
                // least one date newer than what the symbol already shows.
                var newDates = _allDates.SkipWhile(dt => dt < _currentDate[symbolIndex]).ToList();
                if (!_olderToNewer)
                {
                    // In newest-first tables new data goes to the block's top row or left column
                    // instead of following the formula cell.
                    anchorCell = _symbolsInRows ?_sheet.Cells[_block.Top, anchorCell.Column] : _sheet.Cells[anchorCell.Row, _block.Left];
                }
                if (newDates.Count > 1)
                {
                    var datesRange = new Column(newDates.Select(date => new Cell(new ExcelDateFormula(date))));
                    datesRange.Position = GetDatesRangePosition(anchorCell);
                    if (!_olderToNewer) datesRange.Rotate();
                    if (!_symbolsInRows) datesRange.Transpose(datesRange.Position);
                    var metadata = _historyOptions.Metadata[symbolIndex];
                    var timeSeries = _historyOptions.TimeSeries[symbolIndex];
                    var formulaFilling = _formulaFilling[symbolIndex];
                    var layoutManager = new DataLayoutManager(_historyOptions, datesRange, newDates, symbol, metadata, timeSeries, formulaFilling);
                    Insert(anchorCell, layoutManager);
                }
            });
        }

        /// <summary>
        /// Removes the periods that exceed the requested count; with NumberOfPeriods 10, 3 inserted
        /// and NumOfPeriods 10, three units are deleted.
        /// </summary>
        void DeleteExtraRows()
        {
            var rows = GetNumberOfDeletedRows();
            var columns = GetNumberOfColumns();
            // Column count is computed first, but nothing is touched when no rows are in excess.
            if (rows == 0) return;
            var numberOfInsertedRows = GetNumberOfInsertedRows();
            var tableRange = GetTableRange(SkipOptions.Header | SkipOptions.Footer);
            // The table range shifted by the number of inserted rows along the insert direction;
            // it is copied back onto the start of the table before the excess is deleted.
            var insertedRange = tableRange.Next(_insertShiftDirection, numberOfInsertedRows);
            // In newest-first tables source and target are exchanged.
            if (!_olderToNewer) LayoutUtils.Swap(ref tableRange, ref insertedRange);
            // When symbols run in columns the time axis runs across columns, so the row and column
            // counts of the deletion swap.
            if (!_symbolsInRows) LayoutUtils.Swap(ref rows, ref columns);
            var dest = tableRange.FirstCell();
            insertedRange.Copy(dest);
            int numberOfAddedUnits = (_symbolsInRows) ? insertedRange.RowsEx().Count() : insertedRange.ColumnsEx().Count();
            // Older-to-newer deletes just after the copied block; newest-first deletes from the
            // start of the shifted range.
            var firstAffectedCell = _olderToNewer ? dest.Next(_insertShiftDirection, numberOfAddedUnits) : insertedRange.FirstCell();
            var direction = Utilities.ConvertToDeleteShiftDirection(((MutualPreferences)_preferences).QuotesDirection);
            firstAffectedCell.DeleteRange(rows, columns, direction);
        }
        
        // Insert formulas in newly added dates.
        public void InsertFormulas()
        {
            // Date-range specs are skipped here; their edge formulas are chosen per symbol by
            // GetFormulaFilling instead.
            if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.DateRange) return;
            var tableRange = GetTableRange(SkipOptions.Header | SkipOptions.Footer);
            var dateCells = new List<Microsoft.Office.Interop.Excel.Range>();
            // The second cell is the last date along the time axis: the bottom of the first column
            // when symbols are in rows, else the right end of the first row.
            var addCellRow = _symbolsInRows ? tableRange.Rows.Count : 1;
            var addCellColumn = _symbolsInRows ? 1 : tableRange.Columns.Count;
            dateCells.Add(tableRange.FirstCell());
            dateCells.Add(tableRange.Cells[addCellRow, addCellColumn]);
            dateCells.Iter(dateCell =>
            {
                var localDate = (string)ExcelUtilities.Evaluate(dateCell.Formula, _sheet);
                // Value throws if the evaluated text does not parse as a date.
                var date = DateTimeHelpers.ParseDate(localDate);
                var dates = Enumerable.Repeat(date.Value, 1).ToList();
                var dateFormulas = dates.Select(dt => new Cell(new ExcelDateFormula(dt)));
                var direction = (_symbolsInRows) ? XlDirection.xlToRight : XlDirection.xlDown;
                var datesRange = new Column(dateFormulas);
                datesRange.Position = GetDatesRangePosition(dateCell.Next(direction, 1));

                // Offset of each symbol's first field from the date cell; it starts at 1 to skip
                // the date itself. With two symbols of 3 and 2 fields the offsets are 1 and 4.
                var sum = 1;
                _historyOptions.Symbols.Iteri((symbol, symbolIndex) =>
                {
                    var symbolCell = dateCell.Next(direction, sum);
                    sum += symbol.SelectedFields.Count;
                    var bar = new HistoryBar {TradeDate = date.Value}; 
                    symbol.SelectedFields.Iteri((field, fieldIndex) =>
                    {
                        var valueCell = symbolCell.Next(direction, fieldIndex);
                        string value = valueCell.Formula;
                        // Only plain values are copied into the bar; cells holding formulas leave
                        // that field of the bar unset.
                        if (!FormulaParser.IsFormula(value))
                        {
                            Utilities.SetFieldValue(ref bar, field, value);
                        }
                    });
                    var metadata = _historyOptions.Metadata[symbolIndex];
                    var timeSeries = new Ellevo.Data.TorriRix.SimpleFutureTimeSeries<IFutureDailyBar>(bar);
                    // A one-bar series is rewritten in place with date filling, so the edge row is
                    // regenerated from the values that were already there.
                    var layoutManager = new DataLayoutManager(_historyOptions, datesRange, dates, symbol, metadata, timeSeries, FormulaFilling.Datetime);
                    Insert(symbolCell, layoutManager);
                });
            });
        }
        
        /// <summary>
        /// Persists the refreshed table description into the marker cell, which must run after
        /// every layout step because it records the final period count.
        /// </summary>
        void UpdateStarFormula(int totalChange)
        {
            _tableInfo.NumberOfPeriods += totalChange;
            if (_newDates.Count > 0)
            {
                // LastDate only moves when new dates arrived, so a reconciliation with no new
                // dates keeps the previous end.
                _tableInfo.DateOptions.LastDate = _newDates.Last();
            }
            var property = PropertyStore.Save(_tableInfo);
            var utcNow = DateTime.UtcNow;
            // The current UTC tick count is written as an argument, so the formula text changes on
            // each refresh.
            long version = utcNow.Ticks;
            _cell.Formula = string.Format("={0}({1},{2},{3},{4})", _historyOptions.MarkerName, property, version, _dateOptions.StartDateRange, _dateOptions.EndDateRange);
        }

        void UpdateExcelAggregations()
        {
            // No aggregate rows are written when none of the four options is enabled.
            if (     !_preferences.IncludeAverage
                  && !_preferences.IncludeStandardDeviation
                  && !_preferences.IncludeMinimum
                  && !_preferences.IncludeMaximum
                ) return;
            var tableRange = GetTableRange(SkipOptions.Header | SkipOptions.Footer);
            var direction = _symbolsInRows ? XlDirection.xlDown : XlDirection.xlToRight;
            // The first vector is the date column or row, so it gets no aggregates.
            foreach (var i in (_symbolsInRows ? tableRange.ColumnsEx() :  tableRange.RowsEx()).Skip(1))
            {
                string parameters = i.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing];
                // Enabled aggregates are stacked one per cell past the end of the data in a fixed
                // order with no gaps; with only Average and Max on, AVERAGE lands in the first
                // cell and MAX in the second.
                var cell = i.LastCell();
                if (_preferences.IncludeAverage)
                {
                    cell = cell.Next(direction, 1);
                    cell.Formula = GetFormula("AVERAGE", parameters);
                }
                if (_preferences.IncludeStandardDeviation)
                {
                    cell = cell.Next(direction, 1);
                    cell.Formula = GetFormula("STDEV", parameters);
                }
                if (_preferences.IncludeMinimum)
                {
                    cell = cell.Next(direction, 1);
                    cell.Formula = GetFormula("MIN", parameters);
                }
                if (_preferences.IncludeMaximum)
                {
                    cell = cell.Next(direction, 1);
                    cell.Formula = GetFormula("MAX", parameters);
                }
            }
        }

        /// <summary>
        /// Builds the insertion result for the layout and applies it to the sheet without a
        /// progress window.
        /// </summary>
        void Insert(Microsoft.Office.Interop.Excel.Range cell, LayoutManager layoutManager, InsertOptions insertOptions = null)
        {
            var result = new ExcelInserter(cell, layoutManager).Insert(true, false, insertOptions);
            try
            {
                Inserter.Insert(_application, result, showProgress: false, title: "Insertion in progress", message: "Inserting history data");
                Utilities.GetExcelRange(result.Range, _sheet);
            }
            catch
            {
                // Failures are logged with the marker's address and rethrown unchanged to the
                // caller.
                Trace.TraceError("Unable to refresh history data at {0}", _cell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true, Type.Missing]);
                throw;
            }
        }
        /// <summary>
        /// Opens blank space for new periods; it does nothing when either count is zero.
        /// </summary>
        void InsertNewRows(Microsoft.Office.Interop.Excel.Range cell, int numberOfRows, int numberOfColumns)
        {
            if (numberOfRows == 0 || numberOfColumns == 0) return;

            var position = new Point(cell.Row - 1, cell.Column - 1);
            // A blank block of the given size, transposed when symbols run in columns so the time
            // axis runs across columns.
            IRange range = new TwoDimensionalRange(numberOfColumns, numberOfRows);
            range = _symbolsInRows ? range : range.Transpose(position);
            var layoutManager = new MockLayoutManager(range);
            var origin = Utilities.ConvertToInsertFormatOrigin(_preferences.Order);
            var options = new InsertOptions(_insertShiftDirection, origin);
            Insert(cell, layoutManager, options);
        }

        /// <summary>
        /// Row of the formula cell with the earliest date (or its column, when symbols run in
        /// columns) crossed with the date vector, i.e. the cell that holds the oldest date.
        /// </summary>
        Microsoft.Office.Interop.Excel.Range GetFirstDateCell()
        {
            var tableRange = GetTableRange(SkipOptions.Header | SkipOptions.Footer);
            var firstDateFormula = _formulaCells.MinBy(Utilities.GetDateFromFormula);
            var cells = _sheet.Cells;
            var vectors = _symbolsInRows ? tableRange.ColumnsEx() : tableRange.RowsEx();
            var border = _olderToNewer ? vectors.First().LastCell() : vectors.First().FirstCell();
            return _symbolsInRows ? cells[firstDateFormula.Row, border.Column] : cells[border.Row, firstDateFormula.Column];
        }

        /// <summary>
        /// Older-to-newer returns the last date cell in the marker's column or row; newest-first
        /// returns the cell just above or left of the block's top-left corner.
        /// </summary>
        Microsoft.Office.Interop.Excel.Range GetDateCell(Rect block)
        {
            Microsoft.Office.Interop.Excel.Range dateCell = null;
            if (_olderToNewer)
            {
                if (_symbolsInRows)
                {
                    var column = _cell.Column;
                    dateCell = _sheet.Cells[block.Bottom, column];
                }
                else
                {
                    var row = _cell.Row;
                    dateCell = _sheet.Cells[row, block.Right];
                }
            }
            else
            {
                Microsoft.Office.Interop.Excel.Range firstCell = _sheet.Cells[block.Top, block.Left];
                var direction = _symbolsInRows ? XlDirection.xlUp : XlDirection.xlToLeft;
                dateCell = firstCell.Next(direction, 1);
            }
            return dateCell;
        }

        /// <summary>
        /// Null when dates are hidden; otherwise the zero-based position of the date cell aligned
        /// with the insertion cell.
        /// </summary>
        Point GetDatesRangePosition(Microsoft.Office.Interop.Excel.Range insertionCell)
        {
            if (!_preferences.ShowDates) return null;
            var aux = _symbolsInRows ? _sheet.Cells[insertionCell.Row, _block.Left] : _sheet.Cells[_block.Top, insertionCell.Column];
            return new Point(aux.Row - 1, aux.Column - 1);
        }

        Microsoft.Office.Interop.Excel.Range GetTableRange(SkipOptions skipOptions)
        {
            // We need to refresh the range since TableRange's range is no longer valid after inserting on it.
            return Utilities.GetTableRange(_historyOptions, _cell, _tableInfo.NumberOfResultLeafs, _tableInfo.NumberOfPeriods, !string.IsNullOrEmpty(_tableInfo.ChartName), skipOptions);
        }
        
        /// <summary>
        /// Coordinates are 1-based sheet rows and columns of the range's corners.
        /// </summary>
        Rect GetTableBlock(Microsoft.Office.Interop.Excel.Range tableRange)
        {
            var firstCell = tableRange.FirstCell();
            var lastCell = tableRange.LastCell();
            return new Rect
                {
                    Top = firstCell.Row,
                    Left = firstCell.Column,
                    Bottom = lastCell.Row,
                    Right = lastCell.Column
                };
        }
        
        /// <summary>
        /// Hidden dates still produce one empty cell per date, so the column keeps one cell per
        /// period.
        /// </summary>
        Cell GetDateCell(DateTime dt)
        {
            if (_preferences.ShowDates)
            {
                var res = new Cell(new ExcelDateFormula(dt));
                return res;
            }
            return Cell.From("");
        }

        /// <summary>
        /// Without reconciliation this is the number of new dates; with it, the growth of the date
        /// set, e.g. 12 prefetched against 10 old gives 2.
        /// </summary>
        int GetNumberOfInsertedRows()
        {
            if (_oldDates == null) return _newDates.Count;
            return _allDates.Count - _oldDates.Count;
        }

        /// <summary>
        /// Date-range specs never delete; otherwise the excess over NumOfPeriods is clamped at 0,
        /// and Value throws when NumOfPeriods is null.
        /// </summary>
        int GetNumberOfDeletedRows()
        {
            if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.DateRange ||
                _dateOptions.SelectedSpecType == HistoryRequestSpecType.EXPLICIT_DATE_RANGE_SPEC)
                return 0;
            return Math.Max(_tableInfo.NumberOfPeriods + GetNumberOfInsertedRows() - _dateOptions.NumOfPeriods.Value, 0);
        }

        /// <summary>
        /// One column for the dates plus each symbol's field count; 2 symbols with 3 and 2 fields
        /// give 6.
        /// </summary>
        int GetNumberOfColumns()
        {
            var ret = 1;
            _historyOptions.Symbols.Iter(x => ret += x.SelectedFields.Count);
            return ret;
        }

        /// <summary>
        /// Every cell gets field formulas; for a date-range spec the edge that receives new dates
        /// also gets date formulas. With symbols in rows and older-to-newer, a cell in _block.Top
        /// yields Fields plus Datetime.
        /// </summary>
        FormulaFilling GetFormulaFilling(Microsoft.Office.Interop.Excel.Range symbolCell)
        {
            var res = FormulaFilling.Fields;
            var isDateRangeSpec = (_dateOptions.SelectedSpecType == HistoryRequestSpecType.DateRange);
            var isCellInFstBlock = (_symbolsInRows && symbolCell.Row == _block.Top) || (!_symbolsInRows && symbolCell.Column == _block.Left);
            var isCellInLstBlock = (_symbolsInRows && symbolCell.Row == _block.Bottom) || (!_symbolsInRows && symbolCell.Column == _block.Right);
            if (isDateRangeSpec && ((_olderToNewer && isCellInFstBlock) || (!_olderToNewer && isCellInLstBlock)))
            {
                res |= FormulaFilling.Datetime;
            }
            return res;
        }

        /// <summary>
        /// GetFormula("MIN", "$A$2:$A$20") gives "=MIN($A$2:$A$20)".
        /// </summary>
        static string GetFormula(string name, string parameters)
        {
            return $"={name}({parameters})";
        }
    }
}
