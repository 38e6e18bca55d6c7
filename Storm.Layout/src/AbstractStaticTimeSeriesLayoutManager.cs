/*
 * Lays out a static time series request as spreadsheet ranges: a marker formula cell, header rows
 * of descriptions and field names, a dates column, one block of data columns per symbol and
 * optional aggregation rows under the data. RangesFor drives the whole generation and then
 * transposes every range around the start cell when symbols run down columns. GetHeaders must run
 * before the data columns are built, because it refills _fieldRows, which each symbol's data
 * layout manager receives. Subclasses supply the dates, their formatting, the reference mapper and
 * the per-symbol data layout manager.
 */
namespace Storm.Layout {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ellevo.Data;
    using QuadeRex;
    using QuadeRex.Text;
    using QuadeRex.Collections;

    public abstract class AbstractStaticTimeSeriesLayoutManager : LayoutManager {
        /// <summary>
        /// Built once by the subclass's CreateMapper in the constructor and used to make the
        /// absolute references in aggregation formulas.
        /// </summary>
        protected ReferenceMapper _mapper;

        protected readonly IHistoryOptions _historyOptions;
        protected readonly IPreferences _preferences;
        protected readonly IDateOptions _dateOptions;
        private readonly IList<SymbolData> _symbols;
        private readonly IList<MarketSymbol> _metadata;
        private readonly IList<TimeSeries> _timeSeries;
        private readonly IList<IEnumerable<WithValue>> _parameters;
        /// <summary>
        /// One header row of field names per symbol, in symbol order, rebuilt on every GetHeaders
        /// pass.
        /// </summary>
        private readonly List<Row> _fieldRows = new List<Row>();

        protected readonly FormatMaker _formatMaker;

        public AbstractStaticTimeSeriesLayoutManager(IHistoryOptions historyOptions) {
            _historyOptions = historyOptions;
            _preferences = historyOptions.Preferences;
            _dateOptions = historyOptions.DateOptions;

            _symbols = _historyOptions.Symbols;
            _metadata = _historyOptions.Metadata;
            _timeSeries = _historyOptions.TimeSeries;
            _parameters = _symbols.Select(symbol => new Parameters(symbol, _preferences, null).History(_dateOptions)).ToList();

            _formatMaker = new FormatMaker(_preferences);
            _mapper = CreateMapper();
        }

        protected IHistoryOptions HistoryOptions => _historyOptions;

        protected IPreferences Preferences => _preferences;

        protected IDateOptions DateOptions => _dateOptions;

        protected FormatMaker FormatMaker => _formatMaker;

        public IEnumerable<IRange> RangesFor(Point cell) {
            // ToList runs the whole generation, headers included, before any range is transposed
            // about the start cell.
            IEnumerable<IRange> ranges = RangesForImpl(cell).ToList();
            if (_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns) {
                ranges = ranges.Select(range => range.Transpose(cell));
            }
            return ranges;
        }

        private IEnumerable<IRange> RangesForImpl(Point cell) {
            foreach (IRange range in GetHeaders(cell)) yield return range;

            // Data starts below the header rows, so cell now points at the first date row.
            cell = GetDataPosition(cell);
            var dates = GetDates();
            var datesRange = new Column(dates.Select(date => new Cell(new ExcelDateFormula(date))));
            FormatDates(cell, datesRange);

            if (_preferences.Order == TimeSeriesOrder.NewerToOlder) {
                datesRange.Rotate();
            }

            // Column 0 holds the dates, so symbols start at column 1. Each symbol takes its
            // selected fields plus one column per moving average; with 3 fields and 2 averages the
            // first symbol starts at column 1 and the second at 6.
            int offset = 1;
            int movingAveragesCount = 
                _historyOptions.MovingAverageIntervals != null ? 
                _historyOptions.MovingAverageIntervals.Count : 0;
            List<Column> dataRanges = _symbols.SelectMany((symbol, symbolIndex) => {
                MarketSymbol metadata = _historyOptions.Metadata[symbolIndex];
                TimeSeries timeSeries = _timeSeries[symbolIndex];
                var layoutManager = GetDataLayoutManager(dates, datesRange, symbol, metadata, timeSeries,
                    _preferences.ColumnDisplay != ColumnDisplay.Intraday ? _fieldRows[symbolIndex] : null);
                Point dataRangeCell = cell.Offset(0, offset);
                var dataRange = layoutManager.RangesForImpl(dataRangeCell).ToList();
                offset += (symbol.SelectedFields.Count + movingAveragesCount);

                return dataRange;
            }).Cast<Column>().ToList();

            // When dates are hidden the column is left empty, since the offset above still starts
            // at 1.
            if (_preferences.ShowDates) {
                datesRange.Position = cell;
                yield return datesRange;
            }

            foreach (var dataRange in dataRanges) yield return dataRange;

            // Move to the last date row; each aggregation row goes one row further down.
            cell = cell.Offset(dates.Count - 1, 0);
            var properties = GetExcelAggregations(cell, dataRanges).ToList();

            int index = 0;
            // Aggregations come in groups of one label row followed by one cell per data column,
            // so with 3 data columns indices 0 and 4 are labels and 1–3 and 5–7 are values. Each
            // value cell takes the format of its own data column, with index wrapping back to 0 at
            // every group.
            for (int i = 0; i < properties.Count; ++i) {
                if (i % (dataRanges.Count + 1) == 0) {
                    yield return properties[i];
                    continue;
                }

                properties[i].Format = dataRanges[index].Format;
                index = index + 1 != dataRanges.Count ? index + 1 : 0;

                yield return properties[i];
            }
        }

        /// <summary>
        /// The marker sits at the start cell, the description row to its right, and the Date cell
        /// and per-symbol field rows on the next row down.
        /// </summary>
        private IEnumerable<IRange> GetHeaders(Point cell) {
            IRange marker = GetMarker();
            marker.Position = cell;
            yield return marker;

            IRange description = GetDescriptions();
            IRange fields = GetFields();
            // Each symbol's field names follow the first cell of the row, in a row of their own that its data formulas refer to.
            int column = 1;
            // Cleared so that repeated RangesFor calls don't pile up rows from earlier passes.
            _fieldRows.Clear();
            for (int symbolIndex = 0; symbolIndex < _symbols.Count; symbolIndex++) {
                var fieldRow = new Row(GetColumnHeaders(symbolIndex).Select(field => Cell.From(field))) {
                    Format = fields.Format,
                    Position = cell.Offset(1, column)
                };
                // The next symbol's field row starts right after this one's last column.
                column += fieldRow.Length;
                _fieldRows.Add(fieldRow);
            }

            // The description row is left out only in intraday display when neither the symbol
            // name nor descriptions are shown.
            if (_preferences.ColumnDisplay != ColumnDisplay.Intraday || 
                    _preferences.ShowSymbolNameInHeader ||
                    _preferences.ShowDescriptionsInHeader) {
                Point position = cell.Offset(0, 1);
                description.Position = position;
                yield return description;
            }

            if (_preferences.ColumnDisplay != ColumnDisplay.Intraday) {
                fields.Position = cell.Offset(1, 0);
                yield return fields;
                foreach (var fieldRow in _fieldRows) yield return fieldRow;
            }
        }

        /// <summary>
        /// Outside intraday display one row is skipped for the field names, plus one more for the
        /// optional empty line, then one for the description row; from row 0 that gives row 3 with
        /// the empty line, and row 1 in intraday display.
        /// </summary>
        private Point GetDataPosition(Point cell) {
            if (_preferences.ColumnDisplay != ColumnDisplay.Intraday) {
                cell = cell.Offset(1, 0);
                if (_preferences.ShowEmptyLineBelowHeader) {
                    cell = cell.Offset(1, 0);
                }
            }
            return cell.Offset(1, 0);
        }

        /// <summary>
        /// The marker formula takes the description without surrounding quotes, the current UTC
        /// ticks, so each generation yields a different marker, and for a dynamic date range the
        /// start and end of the range.
        /// </summary>
        private IRange GetMarker() {
            var formula = new GenericFormula(_historyOptions.MarkerName);
            formula.Add(StringValue.From(_historyOptions.Description.Trim('"')));
            var utcNow = DateTime.UtcNow.Ticks;
            formula.Add(new LongValue(utcNow));

            IDateOptions dateOptions = _historyOptions.DateOptions;
            if (dateOptions.SelectedSpecType == HistoryRequestSpecType.DynamicDataRange) {
                formula.Add(Cell.From(PrimitiveValue.From(dateOptions.StartDateRange)));
                formula.Add(Cell.From(PrimitiveValue.From(dateOptions.EndDateRange)));
            }

            return new Row(new[] { new Cell(formula) }) { Format = _formatMaker.Marker };
        }

        /// <summary>
        /// The field name reaches the formula only in intraday display with descriptions shown;
        /// otherwise a null string value is passed. With only the symbol name shown, the cell is
        /// just the escaped symbol text.
        /// </summary>
        private Cell GetDescription(MarketSymbol metadata, int index, string field) {
            if (_preferences.UnitCurrencyAlwaysVisible) {
                metadata.DefaultConversions();
            }
            field = _preferences.ColumnDisplay == ColumnDisplay.Intraday && _preferences.ShowDescriptionsInHeader ? field : null;

            var parameters = new Parameters(_symbols[index], _preferences, null);
            if (_preferences.ShowSymbolNameInHeader && !_preferences.ShowDescriptionsInHeader) {
                return new Cell(StringValue.From(metadata.Symbol.Escape()));
            } else {
                return new Cell(new GvDescriptionFormula(
                                StringValue.From(metadata.Symbol.Escape()),
                                _preferences.UnitCurrencyAlwaysVisible,
                                parameters.Description()
                                .Concat<WithValue>(Enumerable.Repeat(StringValue.From(field), 1))
                                .Concat<WithValue>(Enumerable.Repeat(PrimitiveValue.From(_preferences.ShowSymbolNameInHeader), 1))
                ));
            }
        }

        /// <summary>
        /// Column headers are the selected fields followed by one "MA n" per moving average
        /// interval, so fields Close and High with interval 20 give Close, High, MA 20.
        /// </summary>
        private IEnumerable<string> GetColumnHeaders(int symbolIndex) {
            var order = _symbols[symbolIndex].SelectedFields;
            var movingAverages = _historyOptions.MovingAverageIntervals
                .Select(interval => string.Format("MA {0}", interval));
            return order.Concat(movingAverages);
        }

        /// <summary>
        /// One description cell per column header, so the description row lines up with the field
        /// rows.
        /// </summary>
        private IEnumerable<Cell> GetDescriptions(MarketSymbol symbol, int symbolIndex) {
            return GetColumnHeaders(symbolIndex)
                .Select(field => GetDescription(symbol, symbolIndex, field))
                .ToList();
        }

        /// <summary>
        /// Descriptions for all symbols are concatenated in metadata order into a single row.
        /// </summary>
        private IRange GetDescriptions() {
            var descriptions = _metadata.SelectMany<MarketSymbol, Cell>(GetDescriptions).ToList();
            var range = new Row(descriptions.Count) {
                Format = _formatMaker.Descriptions
            };
            range.Format.AutoFit = true;
            descriptions.Iter(description => range.Add(description));
            return range;
        }

        /// <summary>
        /// A one-cell row over the dates column that reads Date only when dates are shown.
        /// </summary>
        private IRange GetFields() {
            IEnumerable<string> fields = Enumerable.Repeat("", 1);
            if (_preferences.ShowDates)
                fields = Enumerable.Repeat("Date", 1);
            var range = new Row(fields.Count()) {
                Format = _formatMaker.Fields
            };
            fields.Iter(field => range.Add(Cell.From(field)));
            return range;
        }

        /// <summary>
        /// Called from the base constructor.
        /// </summary>
        protected abstract ReferenceMapper CreateMapper();

        /// <summary>
        /// The dates to lay out; their count fixes the height of the data and where the
        /// aggregations go.
        /// </summary>
        protected abstract List<DateTime> GetDates();

        protected abstract AbstractDataLayoutManager GetDataLayoutManager(List<DateTime> dates, Column datesRange, SymbolData symbol, MarketSymbol metadata, TimeSeries timeSeries, OneDimensionalRange fieldsRange);

        protected abstract void FormatDates(Point cell, Column datesRange);

        /// <summary>
        /// Each data range gets a formula over an absolute reference from its first to its last
        /// cell. fieldsList flattens every symbol's headers so that a data range's index finds its
        /// field; this format is later replaced in RangesForImpl by the data column's own format.
        /// </summary>
        private IEnumerable<IRange> GetExcelAggregationCells(ExcelAggregation aggregation, IEnumerable<Column> dataRanges) {
            var fieldsList = new List<string>();
            _symbols.Iteri((s, i) => fieldsList.AddRange(GetColumnHeaders(i)));
            return dataRanges.Select((dataRange, dataRangeIndex) => {
                var start = new CellReference(dataRange[0], _mapper.Type(ReferenceType.Absolute));
                var stop = new CellReference(dataRange[dataRange.Height - 1], _mapper.Type(ReferenceType.Absolute));

                var cell = new Row(new[] { 
                    new Cell(new ExcelAggregationFormula(aggregation, start, stop))
                });
                var field = fieldsList[dataRangeIndex];
                var field_info = GetFieldByName(field);
                cell.Format = _formatMaker.GetDataFormat(field_info);
                return cell;
            });
        }

        /// <summary>
        /// The field of that name in the first time series that has one.
        /// </summary>
        protected virtual Field GetFieldByName(string field) => _timeSeries.Select(timeSeries => timeSeries.GetFieldByName(field)).FirstOrDefault(f => f != null);

        /// <summary>
        /// Aggregations keep the fixed order average, standard deviation, minimum, maximum, each on
        /// its own row with the label in the first column and its values from column 1 on.
        /// </summary>
        private IEnumerable<IRange> GetExcelAggregations(Point cell, IEnumerable<Column> dataRanges) {
            var aggregations = new List<ExcelAggregation>();
            if (_preferences.IncludeAverage) {
                aggregations.Add(ExcelAggregationMaker.Average);
            }
            if (_preferences.IncludeStandardDeviation) {
                aggregations.Add(ExcelAggregationMaker.StandardDeviation);
            }
            if (_preferences.IncludeMinimum) {
                aggregations.Add(ExcelAggregationMaker.Minimum);
            }
            if (_preferences.IncludeMaximum) {
                aggregations.Add(ExcelAggregationMaker.Maximum);
            }
            foreach (ExcelAggregation aggregation in aggregations) {
                cell = cell.Offset(1, 0);
                yield return new Row(Enumerable.Repeat(Cell.From(aggregation.DisplayName), 1)) {
                    Position = cell,
                    Format = _formatMaker.Fields
                };

                int column = 0;
                foreach (var c in GetExcelAggregationCells(aggregation, dataRanges)) {
                    c.Position = cell.Offset(0, ++column);
                    yield return c;
                }
            }
        }
    }
}
