/*
 * Builds the cell layout for an intraday or seasonal price-history sheet as a list of positioned
 * ranges of cells and spreadsheet formulas. The constructor prepares one title row and one
 * field-header row per selected symbol, counts the date rows, and creates empty date columns.
 * RangesFor then places the marker, headers, descriptions, dates, data and moving-average columns,
 * and aggregation rows, and records each one through Display. Data formulas refer to header cells
 * and date cells, so dates are filled before data, and data before the aggregation rows that read
 * _dataRanges. Subclasses supply the intraday period count, date formatting, number formats and
 * field lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Collections;
using StringUtilities = QuadeRex.Text.StringExtensions;

namespace Storm.Layout
{
	/// <summary>
	/// Subclasses provide the intraday-specific parts through the abstract members; everything else
	/// about placement and formula building is shared here.
	/// </summary>
	public abstract class AbstractIntradayAndSeasonalLayoutManager : LayoutManager
	{
		/// <summary>
		/// Gives the reference style (absolute, column or row) for every CellReference and
		/// LazyValue built here, so it must be set before RangesFor runs.
		/// </summary>
		protected ReferenceMapper _mapper;

		protected readonly IPreferences _preferences;
		protected readonly IDateOptions _dateOptions;
		private readonly IHistoryOptions _historyOptions;
		private readonly IList<SymbolData> _selectedSymbols;
		private readonly IList<int> _movingAverageIntervals;

		/// <summary>
		/// One single-cell row per symbol holding the escaped symbol text; formulas point at cell
		/// [0] of these rows with absolute references.
		/// </summary>
		private readonly List<Row> _symbols;
		/// <summary>
		/// Header row per symbol; its width decides how far InsertFields moves right before placing
		/// the next symbol's headers.
		/// </summary>
		private readonly List<Row> _fieldRows;

		protected readonly FormatMaker _formats;
		private readonly IHistoryDateMaker _seasonalDateMaker;
		/// <summary>
		/// Height of every date, data and moving-average column; the aggregation rows start this
		/// many rows below the first data row.
		/// </summary>
		private readonly int _numberOfDates;

		/// <summary>
		/// Every range placed by Display, in placement order; it is replaced by a transposed copy
		/// for symbols-in-columns output.
		/// </summary>
		private List<IRange> _allRanges;
		/// <summary>
		/// Only data and moving-average columns; aggregations span these and newer-to-older
		/// ordering rotates them.
		/// </summary>
		private readonly List<IRange> _dataRanges;

		/// <summary>
		/// Displayed date cells; for seasonal periods these are the only dates filled, and seasonal
		/// formulas reference them.
		/// </summary>
		private readonly Column _dates;
		/// <summary>
		/// UTC date cells used as the Date argument of intraday history formulas, and shown instead
		/// of _dates when IsUTC holds.
		/// </summary>
		private readonly Column _datesUTC;

		public AbstractIntradayAndSeasonalLayoutManager(IHistoryOptions historyOptions)
		{
			_preferences = historyOptions.Preferences;
			_dateOptions = historyOptions.DateOptions;
			_historyOptions = historyOptions;
			_selectedSymbols = historyOptions.Symbols;
			_movingAverageIntervals = historyOptions.MovingAverageIntervals;

			_symbols = new List<Row>(_selectedSymbols.Count);
			foreach (var sym in _selectedSymbols)
			{
				var row = new Row(1);
				row.Add(Cell.From(StringUtilities.Escape(sym.Symbol)));
				_symbols.Add(row);
			}

			_fieldRows = new List<Row>(_selectedSymbols.Count);
			// In seasonal mode each year gets a year cell followed by one "MA n" cell per
			// interval. With two years and intervals 5 and 20, the row is: first year, MA 5, MA
			// 20, second year, MA 5, MA 20.
			var seasonalPeriod = _dateOptions.SelectedPeriod == AggregationType.Seasonal;
			foreach (var sym in _selectedSymbols)
			{
				var row = new Row(10);
				(seasonalPeriod ? GetFieldCellsSeasonal() : GetFieldCells(sym)).Iter(cell => row.Add(cell));
				_fieldRows.Add(row);
			}

			_formats = new FormatMaker(_preferences);

			// Intraday takes its row count from the subclass; other periods count the dates the
			// date maker produces.
			_seasonalDateMaker = _dateOptions.SelectedPeriod == AggregationType.Intraday ? null : SeasonalDateMaker.For(_dateOptions);
			_numberOfDates = _seasonalDateMaker != null ? _seasonalDateMaker.GetDates().Count() : GetIntradayNumberOfPeriods();
			_allRanges = new List<IRange>();
			_dataRanges = new List<IRange>();
			_dates = new Column(_numberOfDates);
			_datesUTC = new Column(_numberOfDates);
		}

		protected abstract int GetIntradayNumberOfPeriods();
		protected abstract void FormatDates(Column dates, Point position, Point dataCell);
		protected abstract string GetFormatFromPrecision(SymbolPrecision precision);
		protected abstract string GetFormatForIntraday(string selectedField, SymbolPrecision selectedSymbolPrecision);
		protected abstract Field GetIntradayField(string field);

		private IEnumerable<Cell> GetFieldCells(SymbolData sym)
		{
			// When a symbol has no selected fields, its header holds only the moving-average
			// names.
			if (sym.SelectedFields != null)
			{
 				IEnumerable<Cell> fieldNames = sym.SelectedFields.Select(field => Cell.From(field));
				IEnumerable<Cell> movingAverageNames = _movingAverageIntervals.Select(interval => Cell.From(String.Format("MA {0}", interval)));
	
				return fieldNames.Concat(movingAverageNames);
			}
			else
			{
				return _movingAverageIntervals.Select(interval => Cell.From(String.Format("MA {0}", interval)));
			}
		}

		private IEnumerable<Cell> GetFieldCellsSeasonal()
		{
			return _dateOptions.SeasonalYears.Select(year => Enumerable.Repeat(Cell.From(year.ToString()), 1)
				.Concat(_movingAverageIntervals.Select(interval => Cell.From(String.Format("MA {0}", interval))))).SelectMany(x => x);
		}

		/// <summary>
		/// Places every range relative to the anchor point and returns them; rows are the first
		/// Offset argument and columns the second.
		/// </summary>
		public virtual IEnumerable<IRange> RangesFor(Point position)
		{
			InsertMarker(position);

			var hasHeader = _preferences.ColumnDisplay != ColumnDisplay.Hide;
			if (hasHeader)
			{
				// With a header, descriptions go on the anchor row one column right and field
				// names on the row below, so data starts two rows down, or three with the blank
				// line.
				InsertFields(position.Offset(1, 1));
				InsertSymbolDescriptions(position.Offset(0, 1));
			}
			else if (_preferences.ShowDescriptionsInHeader)
			{
				InsertSymbolDescriptions(position.Offset(0, 1));
			}

			var dataPosition = hasHeader
				? (_preferences.ShowEmptyLineBelowHeader ? position.Offset(3, 0) : position.Offset(2, 0))
				: position.Offset(1, 0);
			if (_preferences.ShowDates)
			{
				// InsertDates runs even when dates are hidden, because every data formula
				// references these date cells.
				InsertDates();
				var datesFormatted = _dates;
				if (IsUTC())
				{
					datesFormatted = _datesUTC;
				}
				FormatDates(datesFormatted, position, dataPosition);
				Display(datesFormatted, dataPosition);

				if (hasHeader)
				{
					var dateName = new Row(10);
					dateName.Add(Cell.From("Date"));
					dateName.Format = _formats.Fields;
					Display(dateName, position.Offset(1, 0));
				}
			}
			else
			{
				InsertDates();
			}

			// Data columns start one column right of the date column.
			InsertData(dataPosition.Offset(0, 1));

			// Aggregation rows follow the last date row in fixed order (average, standard
			// deviation, minimum, maximum), each enabled one moving down a row.
			var aggregationsPosition = dataPosition.Offset(_numberOfDates, 0);
			var defaultToBoldAggregations = _preferences.ColumnDisplay == ColumnDisplay.Bold;
			if (_preferences.IncludeAverage)
			{
				InsertExcelAggregation(aggregationsPosition, ExcelAggregationMaker.Average, defaultToBoldAggregations);
				aggregationsPosition = aggregationsPosition.Offset(1, 0);
			}
			if (_preferences.IncludeStandardDeviation)
			{
				InsertExcelAggregation(aggregationsPosition, ExcelAggregationMaker.StandardDeviation, defaultToBoldAggregations);
				aggregationsPosition = aggregationsPosition.Offset(1, 0);
			}
			if (_preferences.IncludeMinimum)
			{
				InsertExcelAggregation(aggregationsPosition, ExcelAggregationMaker.Minimum, defaultToBoldAggregations);
				aggregationsPosition = aggregationsPosition.Offset(1, 0);
			}
			if (_preferences.IncludeMaximum)
			{
				InsertExcelAggregation(aggregationsPosition, ExcelAggregationMaker.Maximum, defaultToBoldAggregations);
				aggregationsPosition = aggregationsPosition.Offset(1, 0);
			}

			if (_preferences.Order == TimeSeriesOrder.NewerToOlder)
			{
				var dates = IsUTC() ? _datesUTC : _dates;
				// Only the data columns and the shown date column are reversed; headers, marker
				// and aggregation rows keep their places.
				_dataRanges.Concat(Enumerable.Repeat<IRange>(dates, 1)).Iter(range => range.Rotate());
			}

			if (_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns)
			{
				// Transposing about the anchor turns rows into columns for every placed range,
				// including headers and aggregations.
				_allRanges = _allRanges.Select(range => range.Transpose(position)).ToList();
			}

			return _allRanges;
		}

		private bool IsUTC()
		{
			// UTC dates are shown only for intraday periods that do not use local time while the
			// display is set to UTC.
			return _dateOptions.SelectedPeriod == AggregationType.Intraday
				&& !_dateOptions.UseLocalTime
				&& _preferences.TimeZoneDisplay == TimeZoneDisplay.UTC;
		}

		private void Display(IRange range, Point position)
		{
			range.Position = position;
			_allRanges.Add(range);
		}

		private void InsertMarker(Point cell)
		{
			var row = new Row(1);
			row.Format = _formats.Marker;

			// The marker formula takes the marker name, the description with surrounding double
			// quotes trimmed, and the current UTC tick count.
			var marker = new GenericFormula(_historyOptions.MarkerName);
			marker.Add(new StringValue(_historyOptions.Description.Trim(new[] { '\"' })));
			var tick = DateTime.UtcNow.Ticks;
			marker.Add(new LongValue(tick));
			row.Add(new Cell(marker));

			Display(row, cell);
		}

		private void InsertFields(Point cell)
		{
			Point currentCell = cell;
			for (int i = 0; i < _fieldRows.Count; i++)
			{
				var fieldsRow = _fieldRows[i];
				fieldsRow.Format = _formats.Fields;
				Display(fieldsRow, currentCell);
				currentCell = currentCell.Offset(0, fieldsRow.Width);
			}
		}

		private int GetNumberOfFields(SymbolData symbol)
		{
			// Must equal the width of the symbol's header row: years times (moving averages plus
			// one) for seasonal, otherwise fields plus moving averages.
			if (_historyOptions.DateOptions.SelectedPeriod == AggregationType.Seasonal)
			{
				return _historyOptions.DateOptions.SeasonalYears.Count() * (_movingAverageIntervals.Count + 1);
			}

			return symbol.SelectedFields.Count + _movingAverageIntervals.Count;
		}

		private void InsertSymbolDescriptions(Point cell)
		{
			var currentCell = cell;

			for (var i = 0; i < _symbols.Count; i++)
			{
				var row = new Row(10);
				row.Format = _formats.Descriptions;

				var p = new Parameters(_selectedSymbols[i], _preferences, null);
				string selectedField;
				// When only descriptions form the header, the first SelectedFields.Count
				// description cells each name their own field; the rest, and all cells otherwise,
				// pass a null field.
				var headerHasSingleColumn = (_preferences.ColumnDisplay == ColumnDisplay.Hide && _preferences.ShowDescriptionsInHeader);
				var numberOfFields = GetNumberOfFields(_selectedSymbols[i]);
				for (var f = 0; f < numberOfFields; f++)
				{
					if (headerHasSingleColumn && f < _selectedSymbols[i].SelectedFields.Count)
					{
						selectedField = _selectedSymbols[i].SelectedFields[f];
					}
					else
					{
						selectedField = null;
					}
	
					var descriptionParams = p.Description()
						.Concat(Enumerable.Repeat<StringValue>(StringValue.From(selectedField), 1))
						.Concat(Enumerable.Repeat<PrimitiveValue<bool>>(PrimitiveValue.From(_preferences.ShowSymbolNameInHeader), 1));
					// One description formula per field column, each pointing absolutely at the
					// symbol's title cell.
					row.Add(new Cell(
						new GvDescriptionFormula(
							new CellReference(_symbols[i][0],
								_mapper.Type(ReferenceType.Absolute)),
								_preferences.UnitCurrencyAlwaysVisible,
							descriptionParams
							)));
				}

				// A symbol with no fields gets no row, and the offset below then advances by zero.
				if (numberOfFields > 0)
				{
					Display(row, currentCell);
				}

				currentCell = currentCell.Offset(0, numberOfFields);
			}
		}

		private void InsertData(Point cell)
		{
			Point next = cell;
			// Columns from all symbols are placed side by side in one sweep; the closure updates
			// next so each column lands one cell right of the previous.
			_selectedSymbols.Iteri((symbol, symbolIndex) =>
				{
					var symbolData = ForSymbol(symbolIndex).ToList();
					_dataRanges.AddRange(symbolData);
					symbolData.ForEach(x => { Display(x, next);	next = next.Offset(0, 1); });
				});
		}

		private void InsertExcelAggregation(Point cell, ExcelAggregation aggregation, bool bold)
		{
			var title = new Row(10);
			title.Add(Cell.From(aggregation.DisplayName));
			title.Format.Bold = bold;
			Display(title, cell);

			var row = new Row(10);
			row.Format = _formats.Data;
			foreach (var range in _dataRanges)
			{
				for (int i = 0; i < range.Width; i++)
				{
					row.Add(new Cell(new ExcelAggregationFormula(aggregation,
						new CellReference(range[0, i], _mapper.Type(ReferenceType.Column)),
						new CellReference(range[range.Height - 1, i], _mapper.Type(ReferenceType.Column)))));
				}
			}
			Display(row, cell.Offset(0, 1));
		}

		/// <summary>
		/// Typed readers are used for nullable double and long fields; any other field type is read
		/// through GetSlow into a generic value.
		/// </summary>
		private Func<FieldReader, Cell> GetFieldReader(Field field)
		{
			if (field.Type == typeof(double?))
			{
				var doubleField = field as Field<double?>;
				if (doubleField != null)
				{
					return reader => Cell.FromDouble(new DoubleValue(reader.Get(doubleField)));
				}
			}

			if (field.Type == typeof(long?))
			{
				var longField = field as Field<long?>;
				if (longField != null)
				{
					return reader => Cell.FromLong(new LongValue(reader.Get(longField)));
				}
			}

			return reader => Cell.From(PrimitiveValue.From(reader.GetSlow(field)));
		}

		private IEnumerable<Column> ForSymbol(int index)
		{
			// A preloaded series is used only with simple static data and a non-empty series list;
			// otherwise every cell is a live formula.
			var series = _historyOptions.TimeSeries == null ||
				_historyOptions.TimeSeries.IsEmpty() ||
				_historyOptions.Preferences.StaticData != StaticDataBehavior.Simple
					? null
					: _historyOptions.TimeSeries[index];

			var parameters = new Parameters(_selectedSymbols[index], _preferences, null);
			var column = new List<Column>(_fieldRows[index].Length);

			IEnumerable<WithValue> parametersHistory = parameters.History(_dateOptions);
			var symbolSelectedFields = _selectedSymbols[index].SelectedFields;
			var isSeasonal = _dateOptions.SelectedPeriod == AggregationType.Seasonal;
			// In seasonal mode each year's header cell sits after the previous year's
			// moving-average cells. With two intervals, the step is 3, so year index 1 reads
			// header cell 3.
			int fieldStep = isSeasonal ? (1 + _movingAverageIntervals.Count) : 1;
			var numberOfFieldsInSymbol = isSeasonal ? _dateOptions.SeasonalYears.Length : symbolSelectedFields.Count;
			for (int fieldIndex = 0; fieldIndex < numberOfFieldsInSymbol; fieldIndex++)
			{
				var title = new CellReference(_symbols[index][0], _mapper.Type(ReferenceType.Absolute));
				var field = LazyValue.From(_fieldRows[index], fieldIndex * fieldStep, _mapper.Type(ReferenceType.Column));
	
				// Symbol data
				var symbolDataColumn = isSeasonal
					? GetSymbolDataColumnSeasonal(title, field, parametersHistory)
					: GetSymbolDataColumn(title, field, parametersHistory, series, symbolSelectedFields[fieldIndex]);
				column.Add(symbolDataColumn);

				// Formatting
				if (isSeasonal)
				{
					// Each seasonal year column is followed directly by its own moving-average
					// columns.
					symbolDataColumn.Format.NumberFormat = GetFormatFromPrecision(_selectedSymbols[index].Conversions.Precision);
					column.AddRange(GetMovingAverageColumns(symbolDataColumn));
				}
				else
				{
					symbolDataColumn.Format.NumberFormat = GetFormatForIntraday(symbolSelectedFields[fieldIndex], _selectedSymbols[index].Conversions.Precision);
				}
			}

			// For seasonal, moving averages are added after each year above
			if (!isSeasonal)
			{
				// Moving averages for non-seasonal
				var closeFieldIndex = Math.Max(0, symbolSelectedFields.ToList().FindIndex(x => x.Equals("CLOSE", StringComparison.OrdinalIgnoreCase)));
				// Moving averages use the CLOSE column, or the first field column when CLOSE is
				// absent, since FindIndex returns -1 and Math.Max lifts it to 0.
				column.AddRange(GetMovingAverageColumns(column[closeFieldIndex]));
			}

			return column;
		}

		/// <summary>
		/// Builds one data column either entirely of history formulas or, with a static series, of
		/// series values with formulas only in its first and last rows.
		/// </summary>
		private Column GetSymbolDataColumn(CellReference symbol, LazyValue field, IEnumerable<WithValue> parameters, TimeSeries series, string stringField)
		{
			var column = new Column(Enumerable.Repeat(Cell.Empty(), _numberOfDates));

			IEnumerable<int> dataIndices;
			if (series != null)
			{
				// With a series, only the first and last rows get live formulas; the rows between
				// keep the series values.
				dataIndices = new[] { 0, _numberOfDates - 1 };
			}
			else
			{
				dataIndices = Enumerable.Range(0, _numberOfDates);
			}

			if (series != null)
			{
				var rangedField = GetIntradayField(stringField);
				var reader = GetFieldReader(rangedField);

				// Each intraday date takes the series value only when the located point's time
				// equals that date exactly; otherwise it becomes an empty cell, or "#N/A" when
				// blanks are shown as not available.
				column = new Column(_dateOptions.IntradayDates.Select(date => 
					{
						var point = series.From(date);
						return !point.IsOnHead && ((TimeReader)point.Current).Time == date ?
							reader(point.Current) :
							_preferences.BlanksStrategy != BlanksStrategy.NotAvailable ? Cell.Empty() : new Cell(new PrimitiveValue<string>("#N/A"));
					}));
			}    

			foreach (var dataIndex in dataIndices)
			{
				// The function name joins "Gv" with the selected period, and the row's date comes
				// from the UTC date cell of the same row.
				var formula = new GvHistoryFormula(String.Format("Gv{0}", _dateOptions.SelectedPeriod))
				{
					Symbol = symbol,
					Compression = _dateOptions.IntradayCompression,
					Field = field,
					Date = _datesUTC[dataIndex, 0],
					Parameters = parameters
				};

				if (_preferences.BlanksStrategy == BlanksStrategy.NotAvailable)
				{
					// Shown as IF(formula <> "", formula, #N/A), so an empty result appears as
					// #N/A.
					var gvFormula = new GenericFormula("IF");
					gvFormula.Add(new ExcelNotEqualFormula(formula, "\"\""));
					gvFormula.Add(formula);
					gvFormula.Add(new PrimitiveValue<string>("#N/A"));

					column[dataIndex] = new Cell(gvFormula);
				}
				else
				{
					column[dataIndex] = new Cell(formula);
				}
			}

			return column;
		}

		private Column GetSymbolDataColumnSeasonal(CellReference symbol, LazyValue field, IEnumerable<WithValue> parameters)
		{
			var column = new Column(_numberOfDates);

			for (int i = 0; i < _numberOfDates; i++)
			{
				// Seasonal formulas always ask for the Close field; the date combines this row's
				// month/day cell with the year taken from the header cell, using a row reference.
				var formula = new GvHistoryFormula(String.Format("Gv{0}", _dateOptions.SelectedSeasonalRange))
				{
					Symbol = symbol,
					Field = new StringValue("Close"),
					Date = new GvCombineDate(_dates, i, field, _dateOptions.SelectedSeasonalRange, _mapper.Type(ReferenceType.Row)),
					Parameters = parameters
				};

				if (_preferences.BlanksStrategy == BlanksStrategy.NotAvailable)
				{
					var gvFormula = new GenericFormula("IF");
					gvFormula.Add(new ExcelNotEqualFormula(formula, "\"\""));
					gvFormula.Add(formula);
					gvFormula.Add(new PrimitiveValue<string>("#N/A"));

					column.Add(new Cell(gvFormula));
				}
				else
				{
					column.Add(new Cell(formula));
				}
			}

			return column;
		}

		/// <summary>
		/// Yields one column per interval. Row i averages rows i - interval + 1 through i of the
		/// data column; earlier rows are blank. For interval 5, rows 0 to 3 are blank and row 4
		/// averages rows 0 to 4.
		/// </summary>
		private IEnumerable<Column> GetMovingAverageColumns(Column dataColumn)
		{
			foreach (var interval in _movingAverageIntervals)
			{
				var column = new Column(_numberOfDates);
				for (int i = 0; i < _numberOfDates; i++)
				{
					Cell cell;
					if (i < interval - 1)
					{
						cell = Cell.From(String.Empty);
					}
					else
					{
						var formula = new ExcelAggregationFormula(
							ExcelAggregationMaker.Average,
							new CellReference(dataColumn[i - interval + 1], _mapper.Type(ReferenceType.Column)),
							new CellReference(dataColumn[i], _mapper.Type(ReferenceType.Column)));
						cell = new Cell(formula);
					}
					column.Add(cell);
				}
				yield return column;
			}
		}

		private void InsertDates()
		{
		    if (_dateOptions.SelectedPeriod == AggregationType.Intraday)
				FillIntradayDates();
			else
				FillDateRange();
		}

		private void FillDateRange()
		{
			// The current culture's month-day pattern decides the order. A pattern with the month
			// before the day gives "MM/dd"; otherwise "dd/MM" is used.
			var datePattern = new List<char>(CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.ToLower());
			var pattern = datePattern.IndexOf('m') < datePattern.IndexOf('d') ? "MM/dd" : "dd/MM";

			_seasonalDateMaker.GetDates().Iter(date => _dates.Add(Cell.From(date.ToString(pattern))));
		}

		private WithIndex GetBaseFormulaForSingleSymbol()
		{
			// Single-symbol dates come from a history formula asking the first symbol's Date
			// field, anchored at the current intraday date.
			var parameters = new Parameters(_selectedSymbols[0], _preferences, null);
			var simpleStatic = _preferences.StaticData == StaticDataBehavior.Simple;

			var baseFormula = new GvHistoryFormula(String.Format("Gv{0}", _dateOptions.SelectedPeriod))
			{
				Symbol = new CellReference(_symbols[0][0], _mapper.Type(ReferenceType.Absolute)),
				Compression = _dateOptions.IntradayCompression,
				Field = new StringValue("Date"),
				Date = CommonDateOptionsProvider.IntradayNowDate(simpleStatic, _dateOptions),
				Parameters = parameters.History(_dateOptions)
			};

			return baseFormula;
		}

		private WithIndex GetBaseFormulaForMultipleSymbols()
		{
			var simpleStatic = _preferences.StaticData == StaticDataBehavior.Simple;

			// Several symbols share one combined-dates formula built from the concatenated symbol
			// references.
			var baseFormula = new GvCombinedDatesFormula
			{
				Symbols = GetCombinedDates(),
				Date = CommonDateOptionsProvider.IntradayNowDate(simpleStatic, _dateOptions),
				IsStatic = simpleStatic,
				Compression = _dateOptions.IntradayCompression
			};
			return baseFormula;
		}

		/// <summary>
		/// Rebuilds the base dates formula and replaces its Date with the given formula's text,
		/// wrapped in FLOOR.MATH by default so the value is rounded down to a whole day.
		/// </summary>
		private WithIndex RoundForYesterday(WithValue formula, bool useFloor = true)
		{
			if (_selectedSymbols.Count == 1)
			{
				var gvFormula = (GetBaseFormulaForSingleSymbol() as GvHistoryFormula);
				gvFormula.Date = PrimitiveValue.From(
					useFloor? String.Format("FLOOR.MATH({0})", formula.Value) : formula.Value);
				return gvFormula;
			}
			else
			{
				var gvFormula = (GetBaseFormulaForMultipleSymbols() as GvCombinedDatesFormula);
				gvFormula.Date = PrimitiveValue.From(
					useFloor ? String.Format("FLOOR.MATH({0})", formula.Value) : formula.Value);
				return gvFormula;
			}
		}

		private WithIndex CutOffUTC(WithValue dateFormula, WithValue utcFormula)
		{
			// UTC display floors the UTC formula directly; other displays pass GvUtcStartDay(utc,
			// displayed) unrounded.
			if (_preferences.TimeZoneDisplay == TimeZoneDisplay.UTC)
			{
				return RoundForYesterday(utcFormula);
			}
			var local = new GenericFormula("GvUtcStartDay");
			local.Add(utcFormula);
			local.Add(dateFormula);
			return RoundForYesterday(local, false);
		}

		private void FillIntradayDates()
		{
			// Publisher time zone uses GvPublisher and passes the first symbol as an extra first
			// argument; every other setting uses GvLocal.
			var gvFunctionName = (_preferences.TimeZoneDisplay == TimeZoneDisplay.Publisher)
				                     ? "GvPublisher"
				                     : "GvLocal";

			if (_dateOptions.SelectedSpecType == HistoryRequestSpecType.Relative)
			{
				WithIndex tempFormula = (_selectedSymbols.Count == 1) ? GetBaseFormulaForSingleSymbol() : GetBaseFormulaForMultipleSymbols();

				for (int stepsBackInTime = 1; stepsBackInTime <= _numberOfDates; stepsBackInTime++)
				{
					// Indices run from 1 - N up to 0, so the oldest row comes first. For N = 3
					// they are -2, -1, 0. With SkipCurrentBar the point stays at index 0, and the
					// row index moves to the rounded formula instead as -3, -2, -1.
					var currentPoint = _dateOptions.SkipCurrentBar ? tempFormula.WithIndex(0) : tempFormula.WithIndex(stepsBackInTime - _numberOfDates);
					var formula = new GenericFormula(gvFunctionName);
					if (_preferences.TimeZoneDisplay == TimeZoneDisplay.Publisher)
					{
						formula.Add(StringValue.From(_selectedSymbols.First().Symbol));
					}
					formula.Add(currentPoint);
					var displayPoint = _dateOptions.SkipCurrentBar ? RoundForYesterday(formula).WithIndex(stepsBackInTime - _numberOfDates - 1) : (WithValue)formula;

					// The UTC cell gets the same row index as the displayed cell, so both columns
					// describe the same bar.
					var utcPoint = _dateOptions.SkipCurrentBar ? CutOffUTC(formula, currentPoint).WithIndex(stepsBackInTime - _numberOfDates - 1) : currentPoint;
					_datesUTC.Add(new Cell(utcPoint));
					_dates.Add(new Cell(displayPoint));
				}
			}
			else
			{
				// Absolute is done in cs...
				var dates = _dateOptions.IntradayDates.ToArray();
				// Reads dates[0] through dates[N - 1], so IntradayDates must hold at least
				// _numberOfDates entries. Each one is written with the invariant culture into
				// GvDateIdentity as the UTC cell, and the displayed cell wraps that cell.
				for (int stepsBackInTime = 0; stepsBackInTime < _numberOfDates; ++stepsBackInTime)
				{
					var utcFormula = new GenericFormula("GvDateIdentity");
					utcFormula.Add(new StringValue(dates[stepsBackInTime].ToString(CultureInfo.InvariantCulture)));
					_datesUTC.Add(new Cell(utcFormula));
					var formula = new GenericFormula(gvFunctionName);
					if (_preferences.TimeZoneDisplay == TimeZoneDisplay.Publisher)
					{
						formula.Add(StringValue.From(_selectedSymbols.First().Symbol));
					}
					formula.Add(utcFormula);

					_dates.Add(new Cell(formula));

				}
			}
		}
		/// <summary>
		/// Joins absolute symbol references with "|", each followed by ";" and the text after the
		/// first ';' of its serialized form. The running length counts serialized lengths plus
		/// separators; once adding a symbol would pass 240, the current group is stored and the
		/// loop stops, so at most one group is returned. No symbols give an empty list.
		/// </summary>
		private IEnumerable<ExcelConcatenationFormula> GetCombinedDates()
		{
			List<ExcelConcatenationFormula> concatenatedDates = new List<ExcelConcatenationFormula>();
			ExcelConcatenationFormula concatenatedSymbols = new ExcelConcatenationFormula();
			int currentLength = 0;

			for (int i = 0; i < _selectedSymbols.Count; ++i)
			{
				// Gv function expects symbols to be of format: symbol:<Field1ID,Field2ID,Field3ID>
				var serializeString = _selectedSymbols[i].SerializeIntoString(';', ':');
				// Risky, but don't want to force quotes around, the null strings counted in here are more than necessary
				// in localized excel. To short queries. (200 works, but get fewer SOAP calls. This function might have
				// to be tweeked into a general formatter to handle the different formats to GvHistory and GvCombineDates
				// for more then 4-5-6. (Combining both...)
				if (currentLength + serializeString.Length > 240)
				{
					concatenatedDates.Add(concatenatedSymbols);
					concatenatedSymbols = new ExcelConcatenationFormula();
					currentLength = 0;

					// DUE TO A BUG IN GV, WE'LL HAVE TO DO RECIPROCATION SERVER SIDE REQUESTS TO MAKE SURE
					// ALL SYMBOLS ARE VALID. For now we will have to deny it
					if (concatenatedDates.Count >= 1)
					{
						break;
					}
				}

				if (currentLength > 0)
				{
					concatenatedSymbols.Add("|");
					++currentLength;
				}
				concatenatedSymbols.Add(new CellReference(_symbols[i][0], _mapper.Type(ReferenceType.Absolute)));

				// Update each time - hard coded for :<exch info>
				var idx = serializeString.IndexOf(';');
				// The suffix is added only when ';' appears after the first character.
				if (idx > 0)
				{
					concatenatedSymbols.Add(";" + serializeString.Substring(idx + 1)); // +1 because we take substring after ';'
				}
				currentLength += serializeString.Length;
			}
		
			if (currentLength > 0)
			{
				concatenatedDates.Add(concatenatedSymbols);
			}

			return concatenatedDates;
		}
	}
}
