/*
 * Lays out a square forward-curve matrix in Excel as a list of ranges. The pieces are a marker
 * formula, optional header rows, a column of per-contract curve formulas and an optional column of
 * contract labels. Below these comes one row per contract, holding pairwise differences for a
 * spread or pairwise averages plus a highlighted diagonal for a strip. RangesFor moves a Point
 * cursor and hands each piece to Display, which sets its position and collects it. DisplayHeaders
 * must run before the value formulas are built, because those formulas reference the headers row
 * it stores in _fieldsRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storm.DataSource;
using Excel = Microsoft.Office.Interop.Excel;
using Ellevo;
using Storm.Layout;
using Storm.Layout.ExcelFormulas;
using QuadeRex;
using QuadeRex.Text;

namespace Storm.Ui
{
    internal class MatrixLayoutManager : LayoutManager
    {
        private Excel.Range _cell;
        /// <summary>
        /// This collects every non-empty range placed by Display. It is never cleared, so a second
        /// RangesFor call on the same instance appends to the ranges from the first.
        /// </summary>
        private List<IRange> _allRanges;
        /// <summary>
        /// This is null until DisplayHeaders runs. Once it is set, each value formula refers to its
        /// first cell, which holds the field name, instead of embedding the name as text.
        /// </summary>
        private Row _fieldsRow;
        private IInsertQuoteOptions _preferences;
        private SelectedMatrixSymbol _symbol;
        private string _description;
        private int _dimension;
        private bool _isSpread;
        private DateDisplayMode _dateDisplayMode;
        private List<ForwardCurveDate> _expirationDates;
        private RangeFormat _symbolNamesFormat;
        private RangeFormat _descriptionRowFormat;

        public MatrixLayoutManager(Excel.Range cell, IInsertQuoteOptions preferences, SelectedMatrixSymbol symbol, string description, IEnumerable<ForwardCurveDate> expirationDates, bool isSpread, DateDisplayMode dateDisplayMode)
        {
            _cell = cell;
            _preferences = preferences;
            _symbol = symbol;
            _description = description;
            _dimension = expirationDates.Count();
            _isSpread = isSpread;
            _expirationDates = expirationDates.ToList();
            _allRanges = new List<IRange>();
            _symbolNamesFormat = RangeFormat.GetDefault();
            _descriptionRowFormat = RangeFormat.GetDefault();
            // Both formats are bold only for horizontal column display. Later code applies them
            // only when existing formatting is not kept.
            _symbolNamesFormat.Bold = _descriptionRowFormat.Bold = _preferences.ColumnDisplay == ColumnDisplay.Horizontal;
            _symbolNamesFormat.HorizontalAlignment = XlHAlign.xlHAlignCenter;
            _dateDisplayMode = dateDisplayMode;
        }

        public IEnumerable<IRange> RangesFor(Point cell)
        {
            Point current = cell;
            // The marker occupies the starting cell itself. Cells[X, Y] in the intraday manager
            // shows that X is the row, so the headers' Offset(0, 1) starts them one column to the
            // right.
            InsertMarker(current);
            if (_preferences.ColumnDisplay != ColumnDisplay.None)
            {
                current = DisplayHeaders(current);
            }

            // This steps one row down, past the marker or the headers. The values column starts
            // here, in the starting cell's column.
            current = current.Offset(1, 0);

            Column values = new Column(_dimension);
            values.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;

            // The value column and every matrix row share this one format.
            string numberFormat = Utilities.GetFieldNumberFormat(Quote.GetFieldFormat(_symbol.SelectedField), _symbol.SelectedPrecision);

            var selectedDate = _symbol.SelectedForDate.AsDateTime;

            // Today's curve is requested with an empty date argument. Any other date is written as
            // yyyy/MM/dd in the invariant culture, so the text does not depend on the user's
            // locale.
            var forDate = selectedDate.Equals(DateTime.Today)
                              ? ""
                              : selectedDate.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);

            var parameters = new Parameters(_symbol.AsSymbolData(QueryContexts.Curve));
            var dataSourceParameters = parameters.Quotes();

            var dates = new Column(_dimension);

            for (int i = 0; i < _dimension; i++)
            {
                // The GvForwardCurve arguments, in order, are: the escaped symbol, the field (a
                // reference to the header cell or a literal), the string "0", the for-date, this
                // contract's expiration date, the quote data-source parameters and a trailing
                // empty string.
                var formula = new GenericFormula("GvForwardCurve");
                formula.Add(new StringValue(_symbol.Leaf.Symbol.Escape()));

                if (_fieldsRow != null)
                    formula.Add(new CellReference(_fieldsRow[0], ReferenceType.Mixed));
                else
                    formula.Add(new StringValue(_symbol.SelectedField));

                formula.Add(new StringValue("0"));
                formula.Add(new StringValue(forDate));
                formula.Add(new Storm.Layout.ExcelFormulas.Date(_expirationDates[i].Date));

                foreach (var dataSourceParameter in dataSourceParameters)
                    formula.Add(dataSourceParameter);

                formula.Add(new StringValue(""));

                // The call is wrapped as IF(formula <> "", formula, #N/A), so an empty curve
                // result is replaced by #N/A rather than left blank.
                var isnaFormula = new GenericFormula("IF");
                isnaFormula.Add(new NotEqual(formula, "\"\""));
                isnaFormula.Add(formula);
                isnaFormula.Add(new PrimitiveValue<string>("#N/A"));

                values.Add(new Cell(isnaFormula));
            }

            values.Format.NumberFormat = numberFormat;

            Display(values, current);

            // dateDisplay is the same object as dates. It stays empty for any display mode the
            // switch does not list.
            Column dateDisplay = dates;

            switch (_dateDisplayMode)
            {
                case DateDisplayMode.FuturesMonth:
                    {
                        for (int i = 0; i < _dimension; i++)
                            dateDisplay.Add(Cell.From(_expirationDates[i].ContractMonth));
                        break;
                    }
                case DateDisplayMode.ContractName:
                    {
                        for (int i = 0; i < _dimension; i++)
                            dateDisplay.Add(Cell.From(_expirationDates[i].ContractName));
                        break;
                    }
                case DateDisplayMode.ForwardCurveContract:
                    {
                        // Labels take the form symbol<i> with a zero-based index, so the third
                        // contract gets <2>.
                        for (int i = 0; i < _dimension; i++)
                            dateDisplay.Add(Cell.From(_symbol.Leaf.Symbol + "<" + i.ToString() + ">"));
                        break;
                    }
            }

            // Labels are shown only together with headers, in the column just right of the values.
            if (_preferences.ColumnDisplay != ColumnDisplay.None)
            {
                current = current.Offset(0, 1);
                if (!_preferences.KeepExistingFormatting)
                {
                    dateDisplay.Format = _symbolNamesFormat;
                }
                Display(dateDisplay, current);
            }

            // The matrix begins one more column right: after the labels when headers are shown,
            // otherwise directly after the values. That lines it up under the header labels, which
            // start two columns right of the field name.
            current = current.Offset(0, 1);

            for (int i = 0; i < _dimension; i++)
            {
                Row niceLookingSpread = new Row(_dimension);
                niceLookingSpread.Conditions.Add(FormatCondition.GetZeroCondition());
                niceLookingSpread.Conditions.Add(FormatCondition.GetNegativeCondition());
                niceLookingSpread.Conditions.Add(FormatCondition.GetPositiveCondition());

                niceLookingSpread.Format.BorderWeight = (int)Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;

                for (int j = 0; j < _dimension; j++)
                {
                    // Spread cell (i, j) is value j minus value i, so the diagonal is zero and (j,
                    // i) is the negation of (i, j). For example, values 10 and 12 give 2 at row 0
                    // column 1 and -2 at row 1 column 0. The zero, negative and positive
                    // conditions color these cells.
                    if (_isSpread)
                    {
                        CellReference par1 = new CellReference(values[j], ReferenceType.Absolute);
                        CellReference par2 = new CellReference(values[i], ReferenceType.Absolute);
                        niceLookingSpread.Add(new Cell(new MathFormula(par1, par2, MathOperation.Subtract)));
                    }
                    else
                    {
                        // A strip fills only j < i, so row i holds i averages of contracts i and
                        // j, and row 0 gets none.
                        if (i <= j)
                            break;
                        var avg = new ExcelAggregationFormula(ExcelAggregationMaker.Average, new CellReference(values[i], ReferenceType.Absolute), new CellReference(values[j], ReferenceType.Absolute));
                        niceLookingSpread.Add(new Cell(avg));
                    }
                }

                niceLookingSpread.Format.NumberFormat = numberFormat;

                Display(niceLookingSpread, current);

                // In a strip, the contract's own value follows the row's cells as a shaded
                // diagonal cell with a medium border. Its column offset is the averages row's
                // Length.
                if (!_isSpread)
                {
                    Row diagonal = new Row(1);
                    diagonal.Add(new Cell(new CellReference(values[i], ReferenceType.Absolute)));
                    diagonal.Format.Background = Colors.DiagonalBackground;
                    diagonal.Format.BorderWeight = (int)Microsoft.Office.Interop.Excel.XlBorderWeight.xlMedium;

                    Display(diagonal, current.Offset(0, niceLookingSpread.Length));
                }

                current = current.Offset(1, 0);
            }

            return _allRanges;
        }

        /// <summary>
        /// Places the description row one column right of current, then the headers row one row
        /// down and back at current's column. It records the headers in _fieldsRow and returns the
        /// headers' position.
        /// </summary>
        private Point DisplayHeaders(Point current)
        {
            current = current.Offset(0, 1);

            Row descriptionRow = new Row(1);
            // The headers hold the field name above the values, a blank cell above the labels
            // column, and one label per contract above the matrix columns, for _dimension + 2
            // cells in all.
            Row headers = new Row(_dimension + 2);
            headers.Add(Cell.From(_symbol.SelectedField));
            headers.Add(Cell.Empty());

            switch (_dateDisplayMode)
            {
                case DateDisplayMode.FuturesMonth:
                    {
                        for (int i = 0; i < _dimension; i++)
                            headers.Add(Cell.From(_expirationDates[i].ContractMonth));
                        break;
                    }
                case DateDisplayMode.ContractName:
                    {
                        for (int i = 0; i < _dimension; i++)
                            headers.Add(Cell.From(_expirationDates[i].ContractName));
                        break;
                    }
                case DateDisplayMode.ForwardCurveContract:
                    {
                        for (int i = 0; i < _dimension; i++)
                            headers.Add(Cell.From(_symbol.Leaf.Symbol + "<" + i.ToString() + ">"));
                        break;
                    }
            }

            var description = SymbolDescription.GetDescriptionWithFallback(_symbol.Leaf);

            // For a spread dated today this reads "Spread Matrix for <description> from today
            // [<field>]".
            string descriptionDisplay = string.Format(
                "{0} Matrix for {1} from {2} [{3}]",
                _isSpread ? "Spread" : "Strip",
                description.Escape(),
                _symbol.SelectedForDate.Equals(QuadeRex.Date.Today) ? "today" : _symbol.SelectedForDate.ToString(),
                _symbol.SelectedField);


            descriptionRow.Add(Cell.From(descriptionDisplay));

            if (!_preferences.KeepExistingFormatting)
            {
                descriptionRow.Format = _descriptionRowFormat;
                headers.Format = _symbolNamesFormat;
            }

            Display(descriptionRow, current);

            current = current.Offset(1, -1);

            Display(headers, current);

            // This is stored only after placement, so the value formulas built next in RangesFor
            // refer to its first cell, the field name.
            _fieldsRow = headers;

            return current;
        }

        /// <summary>
        /// Writes a one-cell GvMatrixInfo formula whose only argument is the serialized matrix
        /// info. Properties are loaded from _description, then NumberOfRows is overridden. Double
        /// quotes around the saved text are trimmed before it is wrapped as a string value.
        /// </summary>
        private void InsertMarker(Point cell)
        {
            Row row = new Row(1);
            GenericFormula formula = new GenericFormula("GvMatrixInfo");

            ForwardCurveAndMatrixInfo matrixInfo = new ForwardCurveAndMatrixInfo { Options = new InsertQuoteOptions() };

            PropertyStore.Load(matrixInfo, _description);

            // This is set after Load, so the row count always matches the current expiration
            // dates, whatever _description held.
            matrixInfo.NumberOfRows = _expirationDates.Count;

            formula.Add(new StringValue(PropertyStore.Save(matrixInfo).Trim('\"')));

            row.Add(new Cell(formula));
            row.Format.VerticalAlignment = XlVAlign.xlVAlignCenter;
            row.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;
            Display(row, cell);
        }

        private void Display(IRange range, Point position)
        {
            range.Position = position;

            // A range with zero height or zero width still gets a position but is left out of
            // _allRanges, so RangesFor never returns it.
            if (range.Height != 0 && range.Width != 0)
            {
                _allRanges.Add(range);
            }
        }
    }
}
