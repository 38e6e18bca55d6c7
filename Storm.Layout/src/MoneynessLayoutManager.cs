/*
 * Lays out a moneyness table as a list of positioned ranges around an anchor point. RangesFor runs
 * four steps in a fixed order: a marker formula and merged title on the anchor line, an optional
 * header of labels one step below, the contract and expiry date lines, then one range of
 * GvMoneyness formulas per field. QuotesDirection sets the orientation. Historic puts the header
 * labels across a Row and the dates down Columns; otherwise the labels run down a Column and the
 * dates along Rows. Every range goes through Display, which positions it and collects it in
 * _allRanges, and the formula step reads the header range that InsertHeader saved in _fieldCells.
 */
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using QuadeRex;

namespace Storm.Layout
{
    public class MoneynessLayoutManager : LayoutManager
    {
        /// <summary>
        /// Ranges in the order Display accepted them; RangesFor returns this same list.
        /// </summary>
        private readonly List<IRange> _allRanges;

        private readonly IInsertQuoteOptions _options;
        private readonly ISelectedMatrixSymbol _symbol;
        /// <summary>
        /// Set only by InsertHeader; InsertFormulas reads it only when ColumnDisplay is not None,
        /// the same condition under which the header is built.
        /// </summary>
        private OneDimensionalRange _fieldCells;
        private readonly string _description;
        private readonly ReferenceMapper _mapper;


        public IEnumerable<string> Fields { get; private set; }
        public IEnumerable<MoneynessContract> Dates { get; private set; }


        public MoneynessLayoutManager(ISelectedMatrixSymbol symbol, IEnumerable<string> fields, IEnumerable<MoneynessContract> dates, IInsertQuoteOptions options, string description)
        {
            Fields = fields;
            Dates = dates;
            _allRanges = new List<IRange>();
            _options = options;
            _symbol = symbol;
            _description = description;
            _mapper = new StormReferenceMapper();
        }

        /// <summary>
        /// Ranges accumulate in _allRanges, so a second call on the same instance appends to what
        /// the first call returned.
        /// </summary>
        public IEnumerable<IRange> RangesFor(Point cell)
        {
            InsertMarker(cell);

            // Everything after the marker starts one step along the first coordinate, the axis a
            // Column's cells advance on (see OneDimensionalRangeImpl).
            cell = cell.Offset(1, 0);
            if (_options.ColumnDisplay != ColumnDisplay.None)
            {
                InsertHeader(cell);
            }

            InsertDates(cell);
            InsertFormulas(cell);

            return _allRanges;
        }

        private void InsertMarker(Point cell)
        {
            var macroCall = new Row(1);
            macroCall.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;
            macroCall.Format.VerticalAlignment = XlVAlign.xlVAlignCenter;
            macroCall.Format.Bold = true;

            // Any leading and trailing double quotes are trimmed from the description, which is
            // the marker's only argument.
            var marker = new GenericFormula("GvMoneynessInfo");
            marker.Add(new StringValue(_description.Trim('"')));

            macroCall.Add(new Cell(marker));

            Display(macroCall, cell);

            // Title width is one more than the number of fields or dates. Example: Historic with 3
            // fields gives 4 cells, and placed one step right of the marker they end on the same
            // column as the 5-cell header row that starts under the marker.
            int count = (_options.QuotesDirection == QuotesDirection.Historic ? Fields.Count() : Dates.Count()) + 1;
            var nameCell = Cell.From(_symbol.Leaf.Description + " Moneyness");
            var symbolName = new MergedRow(count, nameCell);
            symbolName.Format.Bold = true;
            symbolName.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;
            symbolName.Format.VerticalAlignment = XlVAlign.xlVAlignCenter;
            cell = cell.Offset(0, 1);
            Display(symbolName, cell);
        }

        private void InsertHeader(Point cell)
        {
            // The two date labels come first, so field i sits at index i + 2, which InsertFormulas
            // relies on.
            OneDimensionalRange fieldNames = _options.QuotesDirection == QuotesDirection.Historic ? (OneDimensionalRange)new Row() : new Column();
            // Bold only for ColumnDisplay.Bold; any other shown setting gives plain labels.
            fieldNames.Format.Bold = _options.ColumnDisplay == ColumnDisplay.Bold;
            fieldNames.Add(Cell.From("Contract Date"));
            fieldNames.Add(Cell.From("Expiration Date"));

            foreach (string field in Fields)
            {
                var value = Cell.From(field + "%");
                fieldNames.Add(value);
            }

            _fieldCells = fieldNames;

            Display(fieldNames, cell);
        }

        /// <summary>
        /// Each date line starts next to the slot of its own header label, whether or not a header
        /// was drawn.
        /// </summary>
        private void InsertDates(Point cell)
        {
            Point contractCell;
            Point expiryCell;
            OneDimensionalRange contractDates;
            OneDimensionalRange expiryDates;

            if (_options.QuotesDirection == QuotesDirection.Historic)
            {
                contractCell = cell.Offset(1, 0);
                expiryCell = cell.Offset(1, 1);

                contractDates = new Column(Dates.Select(d => new Cell(new ExcelDateFormula(d.Contract.Date))));
                expiryDates = new Column(Dates.Select(d => new Cell(new ExcelDateFormula(d.OptionGroup.ExpirationDate.Value))));
            }
            else
            {
                contractCell = cell.Offset(0, 1);
                expiryCell = cell.Offset(1, 1);

                contractDates = new Row(Dates.Select(d => new Cell(new ExcelDateFormula(d.Contract.Date))));
                expiryDates = new Row(Dates.Select(d => new Cell(new ExcelDateFormula(d.OptionGroup.ExpirationDate.Value))));
            }

            // Only the contract dates get the month-and-year format; the expiry dates keep the
            // default.
            var dateFormat = RangeFormat.GetDefault();
            dateFormat.NumberFormat = "mmm,yyyy";

            contractDates.Format = dateFormat;

            Display(contractDates, contractCell);
            Display(expiryDates, expiryCell);
        }

        private void InsertFormulas(Point cell)
        {
            int widthIncrement = 0;
            int heightIncrement = 0;

            // The first formula range starts past the two date lines: under the first field label
            // for Historic, beside it otherwise.
            cell = _options.QuotesDirection == QuotesDirection.Historic ? cell.Offset(1, 2) : cell.Offset(2, 1);

            for (int currentField = 0; currentField < Fields.Count(); currentField++)
            {
                OneDimensionalRange moneynessCells;
                // Each field range is a Column stepped one place along the second coordinate
                // (Historic) or a Row stepped one place along the first; the other increment stays
                // 0.
                if (_options.QuotesDirection == QuotesDirection.Historic)
                {
                    moneynessCells = new Column();
                    widthIncrement = 1;
                }
                else
                {
                    moneynessCells = new Row();
                    heightIncrement = 1;
                }

                moneynessCells.Format.HorizontalAlignment = XlHAlign.xlHAlignRight;
                moneynessCells.Format.NumberFormat = "0.0";

                for (int currentDate = 0; currentDate < Dates.Count(); currentDate++)
                {
                    MoneynessContract entry = Dates.ElementAt(currentDate);
                    string field = Fields.ElementAt(currentField);

                    var formula = new GenericFormula("GvMoneyness");

                    formula.Add(new StringValue(entry.Contract.ContractName));

                    // Without a header there is no label cell to reference, so the field text is
                    // read as a number and turned into a fraction, e.g. "25" becomes 0.25.
                    // double.Parse and ToString use the current culture, and Parse throws on text
                    // that is not a number.
                    if (_options.ColumnDisplay == ColumnDisplay.None)
                    {
                        double percentage = double.Parse(field) / 100;
                        formula.Add(new StringValue(percentage.ToString()));
                    }
                    else
                    {
                        // With a header, the formula references the field's label cell, skipping
                        // the two date labels at indices 0 and 1; the reference type follows the
                        // direction.
                        var type = _options.QuotesDirection == QuotesDirection.Historic ?
                            _mapper.Type(ReferenceType.Column) :
                            _mapper.Type(ReferenceType.Row);
                        var percentageField = new CellReference(_fieldCells[currentField + 2], type);

                        formula.Add(percentageField);
                    }

                    // Expiry is passed as eight digits: year, then month, then day.
                    string expiryDate = entry.OptionGroup.ExpirationDate.Value.ToString("yyyyMMdd");

                    formula.Add(new StringValue(expiryDate));

                    var cellToInsert = new Cell(formula);
                    moneynessCells.Add(cellToInsert);
                }

                Display(moneynessCells, cell);
                // Moves to the slot of the next field range, since exactly one increment is 1.
                cell = cell.Offset(heightIncrement, widthIncrement);
            }
        }

        /// <summary>
        /// Every range gets its position, but only ranges with at least one cell are kept, so zero
        /// dates drops the date and formula ranges.
        /// </summary>
        private void Display(IRange range, Point position)
        {
            range.Position = position;
            if (range.Height != 0 && range.Width != 0)
            {
                _allRanges.Add(range);
            }
        }
    }
}
