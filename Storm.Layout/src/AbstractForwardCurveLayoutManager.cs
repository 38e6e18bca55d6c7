/*
 * Writes a forward-curve quote sheet as a set of positioned ranges. These are a header row of
 * per-symbol curve formulas, a field-name row led by "Date", an info marker, a column of
 * expiration dates (real dates or M0, M1, ... labels) and one GvForwardCurve formula column per
 * symbol. RangesFor runs the steps in order, and DisplayHeaders must run before InsertData because
 * it sets _fieldsRow, which the data formulas reference. Subclasses supply chart setup, date
 * formatting, number formats and chart series through the abstract hooks. When symbols go in
 * columns, every recorded range is transposed about the start cell.
 */
using System;
using System.Collections.Generic;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Text;
using System.Linq;

namespace Storm.Layout
{
	public abstract class AbstractForwardCurveLayoutManager : LayoutManager
	{
		protected ReferenceMapper _mapper;
		protected List<ISelectedForwardCurveSymbol> _symbols;
		protected List<ForwardCurveDate> _expirationDates;
		protected IInsertQuoteOptions _preferences;
		protected Row _fieldsRow;
		/// <summary>
		/// Every non-empty range placed by Display, in placement order; RangesFor returns this
		/// list.
		/// </summary>
		private List<IRange> _allRanges;
		private string _description;
		private bool _displayDates;
		private bool _alwaysShowLastSettle;

		public AbstractForwardCurveLayoutManager(IInsertQuoteOptions preferences, IEnumerable<ISelectedForwardCurveSymbol> symbols, IEnumerable<ForwardCurveDate> expirationDates, 
			string description, bool displayDates, bool alwaysShowLastSettle)
		{
			_symbols = new List<ISelectedForwardCurveSymbol>(symbols);
			_expirationDates = new List<ForwardCurveDate>(expirationDates);
			_allRanges = new List<IRange>();
			_preferences = preferences;
			_description = description;
			_displayDates = displayDates;
			_alwaysShowLastSettle = alwaysShowLastSettle;
		}

		/// <summary>
		/// Lays out one sheet from cell and returns the placed ranges. InitChart may move both cell
		/// and current through ref before anything is placed.
		/// </summary>
		public IEnumerable<IRange> RangesFor(Point cell)
		{
			Point current = cell;
			InitChart(ref cell, ref current);

			var headers = DisplayHeaders(current);
			var displayedRange = headers.Item2;

			// The marker refers to the header range where it will actually sit, so that range is
			// transposed first when symbols run down columns.
			if (_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns)
				displayedRange = displayedRange.Transpose(cell);

			InsertMarker(current, displayedRange);

			current = headers.Item1;

			var dates = new List<Cell>(_expirationDates.Count);
			// Dates start one row below the field-name row, in the column of its "Date" cell.
			current = current.Offset(1, 0);

			if( _displayDates )
			{
				foreach ( ForwardCurveDate date in _expirationDates )
				{
					WithValue excelDateFormula = new ExcelDateFormula(date.Date);
					dates.Add(new Cell(excelDateFormula));
				}
			}
			else
			{
				for (int i = 0; i < _expirationDates.Count; i++)
				{
					// Without real dates, each row gets a label M0, M1, ... from its index.
					Cell name = new Cell(new StringValue("M" + i));
					dates.Add(name);
				}
			}

			Column expDates = new Column(dates);
			FormatDates(cell, current, expDates);
			Display(expDates, current);

			current = current.Offset(0, 0);
			current = InsertData(current, expDates, cell);

			//These frame should be last formatted 
			if (_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns)
			{
				for (int i = 0; i < _allRanges.Count; i++)
				{
					_allRanges[i] = _allRanges[i].Transpose(cell);
				}
			}

			FinalizeChart();
			return _allRanges;
		}

		protected abstract void FormatDates( Point cell, Point current, Column expDates );
		protected abstract void FinalizeChart();
		protected abstract void SetChartData( Column dates, Point origin, ISelectedForwardCurveSymbol symbol, Column mainColumn, bool hasDates );
		protected abstract void InitChart( ref Point cell, ref Point current );
		protected abstract IInsertQuoteOptions CreateInsertQuoteOptions();
		protected abstract string GetFieldFormat( ISelectedForwardCurveSymbol symbol );

		private Tuple<Point, IRange> DisplayHeaders(Point current)
		{
			// Symbol headers start one column right of current, leaving the first column for
			// dates. For example, from (r, c) the headers go at (r, c+1) and the field row at
			// (r+1, c), which is the point returned.
			current = current.Offset(0, 1);

			Row displayed = new Row(_symbols.Count);
			Row fields = new Row(_symbols.Count);

			fields.Add(Cell.From("Date"));

			foreach (ISelectedForwardCurveSymbol symbol in _symbols)
			{
				WithValue dt = symbol.CurveDate.DateValue;

				GenericFormula header = new GenericFormula("GvCurveHeader");
				header.Add(new StringValue(symbol.Leaf.Symbol.Escape()));
				header.Add(symbol.CurveDate.DateValue);
				header.Add(new StringValue(symbol.Leaf.Description.Escape()));

				Parameters mi = new Parameters(symbol.AsSymbolData(QueryContexts.Curve));
				var quote = mi.Quotes();

				GenericFormula cph = new GenericFormula("GvCurveDate");
				cph.Add(new StringValue(symbol.Leaf.Symbol.Escape()));
				cph.Add(new PrimitiveValue<int>((int)symbol.SelectedValueType.Value));
				cph.Add(dt);

				foreach (var q in quote)
				{
					cph.Add(q);
				}
				
				cph.Add(new PrimitiveValue<int>( (int)_preferences.TimeZoneDisplay ));
				cph.Add(new PrimitiveValue<bool>(_alwaysShowLastSettle));
				cph.Add(new StringValue(symbol.SelectedField));

				GenericFormula concat = new GenericFormula("CONCATENATE");
				// An apostrophe is prefixed when the escaped symbol is an inline formula. CHAR(10)
				// then puts the curve date on a second line, which appears only when GvCurveDate
				// returns non-empty text.
				concat.Add(new StringValue(FormulaUtilities.IsInlineFormula(symbol.Leaf.Symbol.Escape()) ? "'" : ""));
				concat.Add(header);
				GenericFormula zno = new GenericFormula("IF");
				zno.Add(new ExcelNotEqualFormula(cph, "\"\""));
				zno.Add(cph);
				zno.Add(new StringValue(""));
				GenericFormula ch = new GenericFormula("CHAR");
				ch.Add(new PrimitiveValue<int>(10));
				concat.Add(ch);
				concat.Add(zno);

				displayed.Add(new Cell(concat));
				fields.Add(Cell.From(symbol.SelectedField));
			}

			if (!this._preferences.KeepExistingFormatting)
			{
				var format = RangeFormat.GetDefault();

				format.Bold = this._preferences.ColumnDisplay == ColumnDisplay.Bold ? true : false;
				format.HorizontalAlignment = XlHAlign.xlHAlignCenter;
				format.VerticalAlignment = XlVAlign.xlVAlignBottom;
				format.WrapText = true;
				format.AutoFit = true;

				displayed.Format = format;
				fields.Format.Bold = format.Bold;
			}

			Display(displayed, current);

			current = current.Offset(1, -1);
			Display(fields, current);
			_fieldsRow = fields;

			return new Tuple<Point, IRange>(current, displayed);
		}

		private Point InsertData(Point current, Column dates, Point origin)
		{
			// colPos reaches 1 for the first symbol because index 0 of _fieldsRow holds the "Date"
			// cell, so each formula references its own field-name cell.
			int colPos = 0;

			foreach (ISelectedForwardCurveSymbol symbol in _symbols)
			{
				colPos++;
				Parameters mi = new Parameters(symbol.AsSymbolData(QueryContexts.Curve));
				var quote = mi.Quotes();

				var col = new Column(_expirationDates.Count);

				for (int i = 0; i < _expirationDates.Count; i++)
				{
					GenericFormula fcg = new GenericFormula("GvForwardCurve");
					fcg.Add(new StringValue(symbol.Leaf.Symbol.Escape()));

					if (_fieldsRow != null)
						fcg.Add(new CellReference(_fieldsRow[colPos], ReferenceType.Absolute));
					else
						fcg.Add(new StringValue(symbol.SelectedField));

					fcg.Add(new StringValue(((int) symbol.SelectedValueType.Value).ToString()));
					fcg.Add(symbol.CurveDate.DateValue);

					// With displayed dates, the formula points at the date cell, so edits there
					// flow through; otherwise the date is embedded.
					if (_displayDates)
						fcg.Add(new CellReference(dates[i], ReferenceType.Absolute));
					else
						fcg.Add(new ExcelDateFormula(_expirationDates[i].Date));

					foreach (var q in quote)
					{
						fcg.Add(q);
					}

					fcg.Add(new StringValue(""));

					var tzTemp =(int) _preferences.TimeZoneDisplay;
					fcg.Add(new PrimitiveValue<int>(tzTemp));
					fcg.Add(new PrimitiveValue<bool>(_alwaysShowLastSettle));
					GenericFormula iff = new GenericFormula("IF");
					iff.Add(new ExcelNotEqualFormula(fcg, "\"\""));
					iff.Add(fcg);
					// Empty results become #N/A rather than blank cells.
					iff.Add(new PrimitiveValue<string> ("#N/A"));

					col.Add(new Cell(iff));
				}

				// Each symbol column sits one column right of the previous, and the first sits
				// just right of the date column.
				current = current.Offset(0, 1);
				string format = GetFieldFormat(symbol);
				col.Format.NumberFormat = format;
				Display(col, current);

				var hasDates = dates.Length != 0;

				SetChartData(dates, origin, symbol, col, hasDates);
			}
			return current;
		}

		/// <summary>
		/// Places one GvForwardCurveInfo formula at cell. Its arguments are the serialized info
		/// (options, properties loaded from _description and the row count) with the surrounding
		/// quotes trimmed, the current UTC tick count as a per-call stamp, and a floating reference
		/// to the header range.
		/// </summary>
		private void InsertMarker(Point cell, IRange range)
		{
			Row marker = new Row(1);
			GenericFormula header = new GenericFormula("GvForwardCurveInfo");
			ForwardCurveAndMatrixInfo info = new ForwardCurveAndMatrixInfo();
			info.Options = CreateInsertQuoteOptions();
			PropertyStore.Load(info, _description);
			info.NumberOfRows = _expirationDates.Count;
			header.Add(new StringValue(PropertyStore.Save(info).Trim('"')));
			marker.Add(new Cell(header));

			marker.Format.VerticalAlignment = XlVAlign.xlVAlignCenter;
			marker.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;
			long uqid = DateTime.UtcNow.Ticks;
			header.Add(new LongValue(uqid));
			header.Add(new RangeReference(range, ReferenceType.Floating));

			Display(marker, cell);
		}

		/// <summary>
		/// Ranges with no rows or no columns get a position but are not recorded, so they are
		/// neither returned nor transposed.
		/// </summary>
		private void Display(IRange range, Point position)
		{
			range.Position = position;

			if (range.Height == 0 || range.Width == 0)
				return;

			_allRanges.Add(range);
		}
	}
}
