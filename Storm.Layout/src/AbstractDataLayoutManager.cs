/*
 * Builds one column of cells per selected field of a symbol's history over the given dates, then
 * appends moving-average columns and places each column at an increasing offset from a target
 * cell. Raw values come from the time series. Chosen cells are then replaced by RTD history
 * formulas according to the FormulaFilling flags, blanks are filled according to the preferences,
 * and the subclass formats each column. Columns are rotated for newer-to-older order and
 * transposed when symbols run in columns. Subclasses supply the reference mapper, the field list
 * and the formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Collections;
using StringUtilities = QuadeRex.Text.StringExtensions;

namespace Storm.Layout
{
	public abstract class AbstractDataLayoutManager : LayoutManager
	{
		protected ReferenceMapper _mapper;
		private readonly IPreferences _preferences;
		private readonly IDateOptions _dateOptions;
		protected readonly IList<Field> _fields;
		private readonly IList<int> _movingAverageIntervals;

		private readonly Column _datesRange;
		private readonly IList<DateTime> _dates;
		protected readonly SymbolData _symbol;
		private readonly TimeSeries _timeSeries;
		private readonly FormulaFilling _filling;
		private readonly IEnumerable<WithValue> _parameters;
		private readonly OneDimensionalRange _fieldsRange;
	    private readonly FormatMaker _formatMaker;
		/// <summary>
		/// How many trailing non-empty cells per period get live formulas under
		/// FormulaFilling.LastBar. A period missing from this table makes the lookup throw
		/// KeyNotFoundException.
		/// </summary>
		private static readonly Dictionary<AggregationType, int> _numberOfLiveCells = new Dictionary<AggregationType, int>
		{
			{ AggregationType.Daily, 15 },
			{ AggregationType.Weekly, 8 },
			{ AggregationType.Monthly, 2 },
			{ AggregationType.Quarterly, 2 },
			{ AggregationType.Yearly, 2 }
		};

		protected abstract ReferenceMapper CreateMapper();
		/// <summary>
		/// The symbol's selected fields as its time series names them; a field the series lacks is null.
		/// </summary>
		protected virtual List<Field> GetFields(SymbolData symbol) => symbol.SelectedFields.Select(_timeSeries.GetFieldByName).ToList();
		protected abstract void FormatData(Column dataRange, int dataRangeIndex);

		public AbstractDataLayoutManager(IHistoryOptions historyOptions, Column datesRange, IList<DateTime> dates, SymbolData symbol, MarketSymbol metadata, TimeSeries timeSeries, FormulaFilling filling)
			: this(historyOptions, datesRange, dates, symbol, metadata, timeSeries, null, filling, null)
		{
		}

		/// <summary>
		/// The formulas take each field from its cell in fieldsRange, and end with refreshTimestamp when one is given.
		/// </summary>
		public AbstractDataLayoutManager(IHistoryOptions historyOptions, Column datesRange, IList<DateTime> dates, SymbolData symbol, MarketSymbol metadata, TimeSeries timeSeries, OneDimensionalRange fieldsRange, FormulaFilling filling, WithValue refreshTimestamp)
		{
			this._preferences = historyOptions.Preferences;
			this._dateOptions = historyOptions.DateOptions;
			this._timeSeries = timeSeries;
			this._fieldsRange = fieldsRange;
			// GetFields is virtual and reads _timeSeries, so _timeSeries must be set first; an
			// override runs here before the subclass constructor body.
			this._fields = this.GetFields(symbol);
			this._movingAverageIntervals = historyOptions.MovingAverageIntervals;
			this._datesRange = datesRange;
			this._dates = dates;
			this._symbol = symbol;
			this._filling = filling;
			var parameters = new Parameters(symbol, _preferences, metadata);
			// Materialized so the history parameters are computed once rather than on every
			// formula.
			this._parameters = parameters.History(_dateOptions).ToList();
			if (refreshTimestamp != null)
			{
				// The refresh timestamp always comes after the history parameters.
				this._parameters = this._parameters.Concat(new[] { refreshTimestamp }).ToList();
			}
		    this._formatMaker = new FormatMaker(_preferences);
			this._mapper = this.CreateMapper();
		}

		protected IList<Field> Fields => _fields;

		protected SymbolData Symbol => _symbol;

		public IEnumerable<IRange> RangesFor(Point cell)
		{
			// Materialized so RangesForImpl runs once even though the transpose below is lazy.
			IEnumerable<IRange> history = RangesForImpl(cell).ToList();
			if(_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns)
			{
				history = history.Select(range => range.Transpose(cell));
			}
			return history;
		}

		internal IEnumerable<IRange> RangesForImpl(Point cell)
		{
			var dataRanges = this.FillData().ToList();
			// Captured before formulas and blanks change the columns, so each entry is the
			// column's raw last value, aligned by index with dataRanges.
			var lastValues = GetLastNonEmptyCells(dataRanges).ToList();
			dataRanges.Iteri((dataRange, dataRangeIndex) =>
			{
				this.FillFormulasImpl(dataRange, dataRangeIndex, this._filling, lastValues[dataRangeIndex]);
				this.FillBlanks(dataRange);
				this.FormatData(dataRange, dataRangeIndex);
				if(_preferences.StaticData != StaticDataBehavior.None && _preferences.MarkStaticData)
                {
                    dataRange.Format.FontColor = Colors.StaticForeground;
                }
			});
			// Rotation happens after formulas are built, so FillFormulasImpl mirrors its date
			// references beforehand for this order.
			if(this._preferences.Order == TimeSeriesOrder.NewerToOlder)
			{
				dataRanges.Iter(dataRange => dataRange.Rotate());
			}
			// Moving averages are derived from the already rotated close column, so their windows
			// follow the displayed order.
			dataRanges = this.InsertMovingAverages(dataRanges).ToList();
			dataRanges.Iteri((dataRange, dataRangeIndex) => { dataRange.Position = cell.Offset(0, dataRangeIndex); });

			return dataRanges;
		}

		private IEnumerable<Cell> GetLastNonEmptyCells(List<Column> dataRanges)
		{
			foreach (var dataRange in dataRanges)
			{
				// A column with no data yields an empty cell instead of null.
				yield return dataRange.LastOrDefault(x => !x.IsEmpty) ?? Cell.Empty();
			}
		}

		private IEnumerable<Column> FillData()
		{
			return this._fields.Select(field =>
			{
				if (field == null)
				{
					// A field the series lacks still gets a column, with one empty cell per date,
					// so column indices keep matching selected fields.
					return new Column(this._dates.Select(date => Cell.Empty()));
				}

				var reader = this.GetFieldReader(field);

				return new Column(this._dates.Select(date =>
				{
					var figiHistoryIterator = this._timeSeries.From(date);
					// A value is read only when the iterator sits on a bar whose time equals the
					// date exactly; any other date gives an empty cell.
					return !figiHistoryIterator.IsOnHead && figiHistoryIterator.Current.Time == date
						? reader(figiHistoryIterator.Current)
						: Cell.Empty();
				}));
			});
		}

		/// <summary>
		/// Picks a typed reader for double?, long? and Date? fields; a field whose Type matches but
		/// is not the matching generic Field falls through to the untyped GetSlow path.
		/// </summary>
		private Func<FieldReader, Cell> GetFieldReader(Field field)
		{
			if (field.Type == typeof (double?))
			{
				if (field as Field<double?> is Field<double?> doubleField)
				{
					return reader => Cell.FromDouble(new DoubleValue(reader.Get(doubleField)));
				}
			}
			if (field.Type == typeof (long?))
			{
				if (field as Field<long?> is Field<long?> longField)
				{
					return reader => Cell.FromLong(new LongValue(reader.Get(longField)));
				}
			}
			if (field.Type == typeof (Date?))
			{
				if (field as Field<Date?> is Field<Date?> dateField)
				{
					return reader => Cell.FromDate(reader.Get(dateField));
				}
			}
			return reader => Cell.From(PrimitiveValue.From(reader.GetSlow(field)));
		}

		private void FillFormulasImpl(Column dataRange, int columnIndex, FormulaFilling formulaFilling, Cell lastValue)
		{
			var indices = this.GetFormulaIndices(dataRange, formulaFilling);

			var shouldUseLastBarHack = formulaFilling.HasFlag(FormulaFilling.LastBar);
			var lastReferenceShouldPointToStart = this._preferences.Order == TimeSeriesOrder.OlderToNewer;
			foreach (var cellIndex in indices)
			{
				var cell = dataRange[cellIndex];
				// Cells that are neither values nor formulas keep their content.
				if (!cell.IsValue && !cell.IsFormula)
				{
					continue;
				}

				// With UsePreviousProjected, an empty target cell is seeded with the column's last
				// raw value.
				if (cell.IsEmpty && this._preferences.BlanksStrategy == BlanksStrategy.UsePreviousProjected)
				{
					cell = lastValue;
				}
				var period = this._dateOptions.SelectedPeriod.ToString().ToLowerInvariant();

				// With LastBar and newer-to-older order the date reference is mirrored because the
				// column is rotated later: height 10 and cellIndex 8 refer to date cell 1.
				var resultCellIndex = shouldUseLastBarHack && !lastReferenceShouldPointToStart
					? dataRange.Height - cellIndex - 1
					: cellIndex;

				var formula = new RtdHistoryFormula(period, cell)
				{
					Symbol = StringUtilities.Escape(this._symbol.Symbol),
					Field = this._fieldsRange != null
						? LazyValue.From(this._fieldsRange, columnIndex, _mapper.Type(ReferenceType.Column))
						: Cell.From(this._fields[columnIndex]?.Name ?? this._symbol.SelectedFields[columnIndex]),
					Date = new CellReference(_datesRange[resultCellIndex], _mapper.Type(ReferenceType.Floating)),
					Parameters = _parameters
				};

				// Wraps the formula as IF(formula <> "", formula, "#N/A") so an empty result shows
				// #N/A.
				if (this._preferences.BlanksStrategy == BlanksStrategy.NotAvailable)
				{
					var formulaWithCheck = new GenericFormula("IF");
					formulaWithCheck.Add(new ExcelNotEqualFormula(formula, "\"\""));
					formulaWithCheck.Add(formula);
					formulaWithCheck.Add(new PrimitiveValue<string>("#N/A"));
					dataRange[cellIndex] = new Cell(formulaWithCheck);
				}
				else
				{
					dataRange[cellIndex] = new Cell(formula);
				}
			}
		}

		private IEnumerable<int> GetFormulaIndices(Column dataRange, FormulaFilling formulaFilling)
		{
			// The first, last and live-cell indices can overlap; the sorted set removes duplicates
			// and orders them.
			return new SortedSet<int>(this.GetFormulaIndicesImpl(dataRange, formulaFilling));
		}

		private IEnumerable<int> GetFormulaIndicesImpl(Column dataRange, FormulaFilling formulaFilling)
		{
			if (dataRange.Length == 0)
			{
				yield break;
			}

			if (formulaFilling.HasFlag(FormulaFilling.FirstCell))
			{
				yield return 0;
			}

			if (formulaFilling.HasFlag(FormulaFilling.LastCell))
			{
				yield return dataRange.Length - 1;
			}
			if (formulaFilling.HasFlag(FormulaFilling.LastBar))
			{
				// Example for LastBar with Monthly (2), length 10, data in cells 0 to 6: the last
				// two non-empty cells are 6 and 5, then cells 7 and 8 after them are added, giving
				// 5, 6, 7, 8.
				var numberOfLiveCells = _numberOfLiveCells[this._dateOptions.SelectedPeriod];

				var liveCellsIndices = dataRange
					.Select((cell, cellIndex) => cellIndex)
					.Reverse()
					.Where(index => !dataRange[index].IsEmpty)
					.Take(numberOfLiveCells);

				if (liveCellsIndices.Any())
				{
					// Adds up to numberOfLiveCells cells after the last non-empty one, cut at the
					// column end.
					liveCellsIndices = Enumerable.Range(liveCellsIndices.First() + 1, numberOfLiveCells)
						.TakeWhile(index => index < dataRange.Length)
						.Reverse().Concat(liveCellsIndices);
				}

				foreach (var index in liveCellsIndices)
				{
					yield return index;
				}
			}
		}

		private void FillBlanks(Column dataRange)
		{
			switch (this._preferences.BlanksStrategy)
			{
				case BlanksStrategy.NotAvailable:
					this.FillNA(dataRange);
					break;
				case BlanksStrategy.UsePreviousProjected:
					this.FillPrevious(dataRange);
					break;
			}
		}

		private void FillPrevious(Column dataRange)
		{
			// Starts just after the last non-empty cell among all but the final cell, or at 1 when
			// that index is below zero; each later cell except the final one refers to the cell
			// above it. Example: length 6, last value at 2 gives cells 3 and 4 referring to 2 and
			// 3, cell 5 untouched.
			for (var index = Math.Max(dataRange.SkipLast(1).LastIndexOf(cell => !cell.IsEmpty), 0) + 1;
				index < dataRange.Length - 1;
				index++)
			{
				var formula = new Cell(new CellReference(dataRange[index - 1], ReferenceType.Floating));
				dataRange[index] = formula;
			}
		}

		private void FillNA(Column dataRange)
		{
			for (int index = 0; index < dataRange.Length; index++)
			{
				if (dataRange[index].IsEmpty)
				{
					// Every empty cell becomes the literal text #N/A.
					dataRange[index] = new Cell(new PrimitiveValue<string>("#N/A"));
				}
			}
		}

		private IEnumerable<Column> InsertMovingAverages(IEnumerable<Column> dataRanges)
		{
			var dataRangesList = dataRanges.ToList();

			// Falls back to the first column when Close is not among the fields.
			var closeIndex = Math.Max(0, this._fields.IndexOf(Ellevo.Data.Fields.Close));

			var movingAverageColumns = GetMovingAverageColumns(dataRangesList[closeIndex]);

			var insertedDataRanges = dataRangesList.Concat(movingAverageColumns);
			return insertedDataRanges;
		}

		private IEnumerable<Column> GetMovingAverageColumns(Column column)
		{
			foreach (var interval in this._movingAverageIntervals)
			{
				// One average per full window of interval cells: height 10 and interval 3 give 8
				// formulas.
				var ranges = Enumerable.Range(
					0, 
					Math.Max(0, column.Height - interval + 1))
				       .Select(index =>
				       {
					       var rangeStart = new CellReference(column[index],     _mapper.Type(ReferenceType.Column));
					       var rangeEnd =   new CellReference(column[index + interval - 1], _mapper.Type(ReferenceType.Column));
					       return new Cell(new ExcelAggregationFormula(
						       ExcelAggregationMaker.Average, 
						       rangeStart, 
						       rangeEnd));
				       });

				// Padding of interval - 1 empty-string cells (at most the height) keeps the column
				// height equal to the source: 8 averages plus 2 blanks make 10.
				var firstRange = Enumerable.Range(0, Math.Min(interval - 1, column.Height)).Select(index => Cell.From(string.Empty));

				// Blanks go first for older-to-newer order, where the earliest rows lack a full
				// window, and last otherwise.
				ranges = this._preferences.Order == TimeSeriesOrder.OlderToNewer
					? firstRange.Concat(ranges)
					: ranges.Concat(firstRange);

				yield return new Column(ranges)
				{
					Format = column.Format
				};
			}
		}
	}
}
