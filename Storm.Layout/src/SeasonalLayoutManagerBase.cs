/*
 * Builds a seasonal history layout: one dates column shared by all symbols, and per symbol one
 * data column per seasonal year, each followed by its moving-average columns. The date maker
 * chosen for the options sets both the row count and the date labels. Every data cell is a history
 * formula that pairs its row's date label with the year header of its column group. Under the
 * NotAvailable blanks strategy each formula is wrapped so that an empty result shows #N/A.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Collections;

namespace Storm.Layout
{
	public abstract class SeasonalLayoutManagerBase : DateRangeLayoutManager
	{
		private readonly IHistoryDateMaker _seasonalDateMaker;
		private readonly Column _dates;

		protected SeasonalLayoutManagerBase(IHistoryOptions historyOptions) : base(historyOptions)
		{
			// The base constructor has already run, so _dateOptions is set here. The dates column
			// is sized now but filled only later by AddDates.
			_seasonalDateMaker = SeasonalDateMaker.For(_dateOptions);
			_dates = new Column(GetNumberOfDates());
		}

		protected override int GetNumberOfDates()
		{
			// Enumerates the date maker afresh on every call, and GetSymbolDataColumn calls this
			// for each column it builds.
			return _seasonalDateMaker.GetDates().Count();
		}

		protected override Column GetDatesColumn()
		{
			return _dates;
		}

		protected override IEnumerable<Column> GetSymbolFieldColumns(int idxSymbol)
		{
			return GetSymbolFieldColumnsImpl(idxSymbol);
		}

		protected override IEnumerable<Cell> GetSymbolFieldCells(SymbolData symbol)
		{
			return GetFieldCellsSeasonal();
		}

		protected override int GetNumberOfSymbolColumns(SymbolData symbol)
		{
			// For example, three seasonal years and two moving-average intervals give 3 × 3 = 9
			// columns, one per header cell from GetFieldCellsSeasonal.
			return _historyOptions.DateOptions.SeasonalYears.Count()
			       * (_movingAverageIntervals.Count + 1);
		}

		protected override void AddDates()
		{
			FillDateRange();
		}

		private IEnumerable<Cell> GetFieldCellsSeasonal()
		{
			// For each year the sequence holds the year label, then one title per moving-average
			// interval, flattened in that order.
			return _dateOptions.SeasonalYears.Select(year => new[] { Cell.From(year.ToString()) }
				.Concat(_movingAverageIntervals.Select(interval => Cell.From(LayoutUtils.GetFormattedMovingAverageTitle(interval, year.ToString())))))
				.SelectMany(x => x);
		}

		private IEnumerable<Column> GetSymbolFieldColumnsImpl(int index)
		{
			var parameters = new Parameters(_selectedSymbols[index], _preferences, null);
			var res = new List<Column>(_fieldRows[index].Length);
			var dummyParameters = parameters.History(_dateOptions);
			var selectedSeasonalField = _selectedSymbols[index].Field;
			var colPerYear = 1 + _movingAverageIntervals.Count;
			for (int year = 0, len = _dateOptions.SeasonalYears.Length; year < len; ++year)
			{
				var symbol = new CellReference(_symbols[index][0], _mapper.Type(ReferenceType.Absolute));
				// year * colPerYear skips every earlier year's data and moving-average columns, so
				// it lands on the first header cell of this year's group.
				var field = LazyValue.From(_fieldRows[index], year * colPerYear, _mapper.Type(ReferenceType.Column));
				var column = GetSymbolDataColumn(symbol, field, selectedSeasonalField, dummyParameters);
				res.Add(column);
				res.AddRange(GetMovingAverageColumns(column));
				// The precision format goes on the year's data column alone.
				column.Format.NumberFormat = GetFormatFromPrecision(_selectedSymbols[index].Conversions.Precision);
			}

			return res;
		}

		private Column GetSymbolDataColumn(CellReference symbol, LazyValue field, string selectedSeasonalField, IEnumerable<WithValue> parameters)
		{
			int n = GetNumberOfDates();
			var column = new Column(n);
			for (int i = 0; i < n; ++i)
			{
				// The function name is Gv followed by the selected seasonal range. Row i of the
				// shared dates column is combined with this year's header into the date argument,
				// and the field falls back to Close when none is selected.
				var cellFormula = new GvHistoryFormula(string.Format("Gv{0}", _dateOptions.SelectedSeasonalRange))
				{
					Symbol = symbol,
					Field = new StringValue(selectedSeasonalField ?? "Close"),
					Date = new GvCombineDate(_dates, i, field, _dateOptions.SelectedSeasonalRange, _mapper.Type(ReferenceType.Row)),
					Parameters = parameters
				};

				if (_preferences.BlanksStrategy == BlanksStrategy.NotAvailable)
				{
					var condition = new GenericFormula("IF");
					// This builds IF(formula <> "", formula, #N/A), so an empty result shows as
					// #N/A instead of a blank.
					condition.Add(new ExcelNotEqualFormula(cellFormula, "\"\""));
					condition.Add(cellFormula);
					condition.Add(new PrimitiveValue<string>("#N/A"));
					column.Add(new Cell(condition));
				}
				else
				{
					column.Add(new Cell(cellFormula));
				}
			}

			return column;
		}

		private void FillDateRange()
		{
			string pattern;
			string x = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.ToLower();
			// Chooses month-first or day-first labels by which letter comes first in the current
			// culture's month-day pattern. For example, "MMMM d" gives MM/dd.
			pattern = x.IndexOf('m') < x.IndexOf('d') ? "MM/dd" : "dd/MM";
			_seasonalDateMaker.GetDates().Iter(date => _dates.Add(Cell.From(date.ToString(pattern))));
		}
	}
}
