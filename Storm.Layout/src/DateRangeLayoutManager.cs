/*
 * Builds the ranges of a date-based time-series sheet for a list of symbols, placed relative to an
 * anchor cell. The constructor prepares one symbol-name row and one field row per selected symbol,
 * then asks the subclass for its reference mapper. RangesFor places a marker formula, optional
 * field headers and description rows, the dates column, each symbol's data columns and optional
 * aggregate rows, collecting every range in placement order. Subclasses supply the dates, the
 * per-symbol columns and their formats through the abstract members. Data columns are also tracked
 * on their own so that aggregate rows and newest-first rotation target only them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Storm.Layout
{

	public abstract class DateRangeLayoutManager : LayoutManager
	{
		/// <summary>
		/// Assigned by CreateMapper at the end of the base constructor, so an override runs before
		/// any derived constructor body has executed.
		/// </summary>
		protected ReferenceMapper _mapper;

		protected readonly IPreferences _preferences;
		protected readonly IDateOptions _dateOptions;
		protected readonly IHistoryOptions _historyOptions;

		protected readonly IList<SymbolData> _selectedSymbols;
		protected readonly IList<int> _movingAverageIntervals;
        
		/// <summary>
		/// One single-cell row per selected symbol holding the escaped symbol text; description
		/// formulas point at its first cell with an absolute reference.
		/// </summary>
		protected readonly List<Row> _symbols;
		/// <summary>
		/// One row per symbol built from GetSymbolFieldCells, which is also called from the base
		/// constructor; AddFields lays these rows side by side.
		/// </summary>
		protected readonly List<Row> _fieldRows;

		protected readonly FormatMaker _formats;

		/// <summary>
		/// Every placed range in placement order; not readonly because RangesFor replaces it with
		/// transposed copies when symbols run in columns.
		/// </summary>
		private List<IRange> _allRanges;

		/// <summary>
		/// Only the per-symbol data columns, appended by AddSymbolFields and read by aggregate rows
		/// and rotation.
		/// </summary>
		private readonly List<IRange> _dataRanges;

		private readonly ILayoutManagersConfig _config;
		private readonly DateTime? _refreshTimestamp;

		protected DateRangeLayoutManager(IHistoryOptions historyOptions)
			: this(historyOptions, null, null)
		{
		}

		/// <summary>
		/// The marker carries refreshTimestamp, or the time of the layout (a day earlier when the config does not time-stamp refreshes).
		/// </summary>
		protected DateRangeLayoutManager(IHistoryOptions historyOptions, ILayoutManagersConfig config, DateTime? refreshTimestamp)
		{
			_config = config ?? LayoutManagersConfig.Default;
			_refreshTimestamp = refreshTimestamp;
			_preferences = historyOptions.Preferences;

			_dateOptions = historyOptions.DateOptions;
			_historyOptions = historyOptions;

			_selectedSymbols = historyOptions.Symbols;
			_movingAverageIntervals = historyOptions.MovingAverageIntervals;

            _symbols = new List<Row>(_selectedSymbols.Count);
			foreach (var symbol in _selectedSymbols)
			{
				var row = new Row(1);
                row.Add(Cell.From(StringExtensions.Escape(symbol.Symbol)));
                _symbols.Add(row);
			}

            _fieldRows = new List<Row>(_selectedSymbols.Count);
			foreach (var symbol in _selectedSymbols)
			{
				var row = new Row(10);
                GetSymbolFieldCells(symbol).Iter(cell => row.Add(cell));
                _fieldRows.Add(row);
			}

            _formats = new FormatMaker(_preferences);

            _allRanges = new List<IRange>();
            _dataRanges = new List<IRange>();
			_mapper = CreateMapper();
		}

		protected IPreferences Preferences => _preferences;

		protected IDateOptions DateOptions => _dateOptions;

		protected FormatMaker Formats => _formats;

		protected abstract ReferenceMapper CreateMapper();
		protected abstract int GetNumberOfDates();
		protected abstract Column GetDatesColumn();
		protected abstract IEnumerable<Column> GetSymbolFieldColumns(int idxSymbol);
		protected abstract IEnumerable<Cell> GetSymbolFieldCells(SymbolData symbol);
		protected abstract int GetNumberOfSymbolColumns(SymbolData symbol);
		protected abstract void AddDates();
		protected abstract void FormatDates(Column dates, Point position, Point dataCell);
		protected abstract string GetFormatFromPrecision(SymbolPrecision precision);


		/// <summary>
		/// Positions are (row, column) offsets from the anchor: the marker sits at the anchor,
		/// descriptions start one column right, field rows start one row down and one column right.
		/// This method only appends to the instance's range lists, so a later call returns ranges
		/// from earlier calls as well.
		/// </summary>
		public virtual IEnumerable<IRange> RangesFor(Point position)
		{
			AddMarker(position);

			Boolean showFields = !(_preferences.ColumnDisplay == ColumnDisplay.None);
            Point currentPosition = position.Offset(0, 1);
            if (showFields)
            {
                AddFields(position.Offset(1, 1));
                AddSymbolDescriptions(currentPosition);
            }
            else if (_preferences.ShowDescriptionsInHeader)
                AddSymbolDescriptions(currentPosition);
            
            // From here, the position returned
            // is the position of the vector that contain all the calculation data.
            Point dataStartingPosition = 
                showFields ? (_preferences.ShowEmptyLineBelowHeader
                ? position.Offset(3, 0) : position.Offset(2, 0))
                : position.Offset(1, 0);

			if (_preferences.ShowDates)
			{
				// AddDates runs in both branches, before AddSymbolFields and GetNumberOfDates, so
				// the subclass's date setup happens even when the dates column is not placed.
				AddDates();
                var datesColumn = GetDatesColumn();

                // Format the dates window column 
				FormatDates(datesColumn, position, dataStartingPosition);

                // Put dates window in place and add it to the list of all ranges
				AddRange(datesColumn, dataStartingPosition);

                // Add the header (date word) above the date windows.
                if (showFields)
                {
                    var dateHeaderRow = new Row(10);
                    dateHeaderRow.Add(Cell.From("Date"));
                    dateHeaderRow.Format = _formats.Fields;
                    // The "Date" label goes on the field-header row, directly above the dates
                    // column.
                    AddRange(dateHeaderRow, position.Offset(1, 0));
                }

			}
			else
			{
				AddDates();
			}
			AddSymbolFields(dataStartingPosition.Offset(0, 1));

			// Each enabled aggregate takes one row below the data, in the order average, standard
			// deviation, minimum, maximum; with 20 dates starting at row r+3 and only average and
			// maximum enabled, these land on rows r+23 and r+24.
			var height = GetNumberOfDates();
			var nextLocation = dataStartingPosition.Offset(height, 0);

			var bold = _preferences.ColumnDisplay == ColumnDisplay.Bold;
			if (_preferences.IncludeAverage)
			{
				AddExcelAggregation(nextLocation, ExcelAggregationMaker.Average, bold);
				nextLocation = nextLocation.Offset(1, 0);
			}

			if (_preferences.IncludeStandardDeviation)
			{
				AddExcelAggregation(nextLocation, ExcelAggregationMaker.StandardDeviation, bold);
				nextLocation = nextLocation.Offset(1, 0);
			}

			if (_preferences.IncludeMinimum)
			{
				AddExcelAggregation(nextLocation, ExcelAggregationMaker.Minimum, bold);
				nextLocation = nextLocation.Offset(1, 0);
			}

			if (_preferences.IncludeMaximum)
			{
				AddExcelAggregation(nextLocation, ExcelAggregationMaker.Maximum, bold);
				nextLocation = nextLocation.Offset(1, 0);
			}

            // The dates column is rotated along with the data columns so that each date stays
            // beside its values.
            if (_preferences.Order == TimeSeriesOrder.NewerToOlder)
			{
                var tempSize = GetDatesColumn();
                _dataRanges.Concat(Enumerable.Repeat<IRange>(tempSize, 1)).Iter(range => range.Rotate());
			}

			// Every range, the marker and headers included, is transposed about the anchor.
			if (_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns)
				_allRanges = _allRanges.Select(range => range.Transpose(position)).ToList();

			return _allRanges;
		}

		private void AddRange(IRange range, Point position)
		{
			range.Position = position;
			_allRanges.Add(range);
		}

		/// <summary>
		/// The marker formula's arguments are, in order: the description with surrounding double
		/// quotes trimmed, the timestamp in ticks, and, for a dynamic data range only, the start
		/// and end of the range.
		/// </summary>
		private void AddMarker(Point cell)
		{
			var marker = new Row(1);
			marker.Format = _formats.Marker;

			var genericFormula = new GenericFormula(_historyOptions.MarkerName);
			genericFormula.Add(new StringValue(_historyOptions.Description.Trim(new[] { '"' })));
			var date = _refreshTimestamp ?? (_config.ShouldTimeStampRefresh ? DateTime.UtcNow : DateTime.UtcNow.AddDays(-1));
			genericFormula.Add(new LongValue(date.Ticks));

            if (_historyOptions.DateOptions.SelectedSpecType == HistoryRequestSpecType.DynamicDataRange)
			{
				genericFormula.Add(Cell.From(PrimitiveValue.From(_historyOptions.DateOptions.StartDateRange)));
				genericFormula.Add(Cell.From(PrimitiveValue.From(_historyOptions.DateOptions.EndDateRange)));
			}
			marker.Add(new Cell(genericFormula));

			AddRange(marker, cell);
		}

		/// <summary>
		/// Each field row starts where the previous one ended, advancing by its width.
		/// </summary>
		private void AddFields(Point cell)
		{
			var position = cell;
			foreach (var fieldRow in _fieldRows)
			{
				fieldRow.Format = _formats.Fields;
				AddRange(fieldRow, position);
				position = position.Offset(0, fieldRow.Width);
			}
		}

		/// <summary>
		/// Writes one description formula per symbol column; a symbol with zero columns adds no row
		/// and takes no width. Each formula references the symbol's name cell absolutely.
		/// </summary>
		private void AddSymbolDescriptions(Point cell)
		{
			var currentPosition = cell;
			for (int i = 0; i < this._symbols.Count; i++)
			{
				var descriptionRow = new Row(10);
				descriptionRow.Format = _formats.Descriptions;
				var parameters = new Parameters(_selectedSymbols[i], _preferences);
                int symbolCount = GetNumberOfSymbolColumns(_selectedSymbols[i]);
                for (int j = 0; j < symbolCount; j++)
                {
                    // A field name is passed only when descriptions show in the header and field
                    // rows are hidden, and only for the first SelectedFields.Count columns;
                    // otherwise the argument is null.
                    string name = _preferences.ShowDescriptionsInHeader && _preferences.ColumnDisplay == ColumnDisplay.None && j < _selectedSymbols[i].SelectedFields.Count
                                  ? _selectedSymbols[i].SelectedFields[j]
                                  : null;
                    var formulaArgs =
                        parameters.Description().Concat(Enumerable.Repeat<WithValue>(StringValue.From(name), 1)).Concat(
                            Enumerable.Repeat<WithValue>(PrimitiveValue.From(_preferences.ShowSymbolNameInHeader), 1));
                    
                        descriptionRow.Add(new Cell(new GvDescriptionFormula(new CellReference(
                        _symbols[i][0], _mapper.Type(ReferenceType.Absolute)),
                        _preferences.UnitCurrencyAlwaysVisible, formulaArgs)));
                }
				
                if (symbolCount != 0)
					AddRange(descriptionRow, currentPosition);
                currentPosition = currentPosition.Offset(0, symbolCount);
			}
		}

		/// <summary>
		/// Data columns are placed one column apart in symbol order, so column k overall sits k
		/// columns right of the start cell.
		/// </summary>
		private void AddSymbolFields(Point cell)
		{
            var next = cell;
            _selectedSymbols.Iteri((symbol, symbolIndex) =>
            {
                var symbolFields = GetSymbolFieldColumns(symbolIndex).ToList();
                _dataRanges.AddRange(symbolFields);

                symbolFields.ForEach(x =>
                {
                    AddRange(x, next);
                    next = next.Offset(0, 1);
                });
            });
        }

		/// <summary>
		/// Puts the aggregate's label under the dates column and, one column to the right, a
		/// formula for each cell across every data column's width, spanning that column's first to
		/// last row.
		/// </summary>
		private void AddExcelAggregation(Point cell, ExcelAggregation aggregation, Boolean bold)
		{
			var headerRow = new Row(10);
			headerRow.Add(Cell.From(aggregation.DisplayName));
			headerRow.Format.Bold = bold;
			AddRange(headerRow, cell);

			var row = new Row(10);
			row.Format = _formats.Data;
			foreach (IRange column in _dataRanges)
				for (int i = 0; i < column.Width; i++)
					row.Add(new Cell(new ExcelAggregationFormula(aggregation, new CellReference(column[0, i], _mapper.Type(ReferenceType.Column)), new CellReference(column[column.Height - 1, i], _mapper.Type(ReferenceType.Column)))));

			AddRange(row, cell.Offset(0, 1));
		}

        /// <summary>
        /// Yields one column per interval, in list order. For interval 3, rows 0 and 1 are empty,
        /// row 2 averages rows 0 to 2, and row 5 averages rows 3 to 5.
        /// </summary>
        protected IEnumerable<Column> GetMovingAverageColumns(Column dataColumn)
        {
            var numOfPeriods = GetNumberOfDates();

            foreach (var interval in _movingAverageIntervals)
            {
                var movingAverageColumn = new Column(numOfPeriods);
                for (int i = 0; i < numOfPeriods; i++)
                {
                    var cell = i < interval - 1
                        ? Cell.From(string.Empty)
                        : new Cell(new ExcelAggregationFormula(ExcelAggregationMaker.Average,
                             new CellReference(dataColumn[i - interval + 1], _mapper.Type(ReferenceType.Column)),
                             new CellReference(dataColumn[i], _mapper.Type(ReferenceType.Column))));
                    movingAverageColumn.Add(cell);
                }
                yield return movingAverageColumn;
            }
        }
	}
}
