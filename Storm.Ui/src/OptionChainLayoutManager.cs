/*
 * Lays out an option chain on a worksheet as a list of positioned ranges, one block per selected
 * symbol. The constructor splits each selected field into a call/put position and a bare field
 * name, then builds one row of field-name cells per symbol. It also keeps references to that row's
 * call and put "Symbol" cells. RangesFor places a description marker at the start cell, then calls
 * InsertSymbolRanges for each symbol, stepping the start point in the configured quotes direction.
 * Every range goes through Display, which fixes its position and appends it to one shared list
 * that RangesFor returns.
 */
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Reflection;
using Storm.Layout;

namespace Storm.Ui
{
    public class OptionChainLayoutManager : LayoutManager
    {
        private readonly IOptionChainPreferences _preferences;
        private readonly ISelectedOptionChainSymbol[] _symbols;
        /// <summary>
        /// Entries are in selection order, so index j here is also the index of the matching name
        /// cell in each row of _fields and of the column placed for it.
        /// </summary>
        private readonly List<(string Position, string Field)> _selectedFields;
        private readonly OptionChainOptions _options;
        private readonly List<IRange> _allRanges;
        /// <summary>
        /// One row of field-name cells per symbol, at the same index as _symbols, so formulas can
        /// refer to that symbol's own name cells.
        /// </summary>
        private readonly List<Row> _fields;
        /// <summary>
        /// Per symbol, the value passed as the field argument of the call column: a reference to
        /// the call "Symbol" name cell when that field was selected, or a literal "Symbol" cell
        /// otherwise.
        /// </summary>
        private readonly List<WithValue> _callSymbolFields;
        private readonly List<WithValue> _putSymbolFields;

        public OptionChainLayoutManager(
            IOptionChainPreferences preferences,
            IEnumerable<ISelectedOptionChainSymbol> symbols,
            IEnumerable<string> selectedFields,
            OptionChainOptions options
        )
        {
            _preferences = preferences;
            _symbols = symbols.ToArray();
            _selectedFields = selectedFields.Select(field => SplitField(field)).ToList();
            _options = options;
            _allRanges = new List<IRange>();
            _fields = new List<Row>(_symbols.Length);
            _callSymbolFields = new List<WithValue>();
            _putSymbolFields = new List<WithValue>();

            for (var i = 0; i < _symbols.Length; i++)
            {
                var fields = new Row(_selectedFields.Count);
                foreach (var (position, field) in _selectedFields)
                {
                    fields.Add(Cell.From(field));
                }

                _fields.Add(fields);
                // IndexOf returns -1 when no call "Symbol" field was selected, and SymbolFieldAt
                // then falls back to a literal cell.
                _callSymbolFields.Add(
                    SymbolFieldAt(fields, _selectedFields.IndexOf(("c", "Symbol")))
                );
                _putSymbolFields.Add(
                    SymbolFieldAt(fields, _selectedFields.IndexOf(("p", "Symbol")))
                );
            }
        }

        public IEnumerable<IRange> RangesFor(Point cell)
        {
            var currCell = cell;
            InsertMarker(currCell);

            for (var i = 0; i < _symbols.Length; i++)
            {
                InsertSymbolRanges(i, currCell);

                // With AtmCount 2 a block has 1 + 5 option rows, and the step is max(8, 7) = 8.
                // With AtmCount 4 it is max(8, 11) = 11. The floor of 8 is one more than the seven
                // header cells.
                var optionCountPart =
                    _preferences.QuotesDirection == QuotesDirection.Vertical
                        ? 0
                        : System.Math.Max(8, 2 * _options.AtmCount + 3);
                // The two label columns, the field columns and one spare column, so 6 selected
                // fields give a step of 9.
                var fieldCount =
                    _preferences.QuotesDirection == QuotesDirection.Vertical
                        ? _selectedFields.Count + 3
                        : 0;

                // Only the offset in the configured direction is non-zero, so the blocks line up
                // one after another.
                currCell = currCell.Offset(optionCountPart, fieldCount);
            }

            return _allRanges;
        }

        private void InsertMarker(Point cell)
        {
            // A single centred GvOptionChainInfo cell holding the description with its surrounding
            // double quotes trimmed.
            var range = new Row(1)
            {
                new Cell(new GenericFormula("GvOptionChainInfo")
                {
                    new StringValue(_options.Description.Trim('"'))
                })
            };
            range.Format.VerticalAlignment = XlVAlign.xlVAlignCenter;
            range.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;

            Display(range, cell);
        }

        private void InsertSymbolRanges(int index, Point cell)
        {
            var symbol = _symbols[index];

            const int settingsCount = 5;
            // These five labels start two cells down, so they sit beside header cells 2 to 6
            // (volatility through contract) placed one column over.
            var settings = new Column(settingsCount)
            {
                Cell.From("Volatility"),
                Cell.From("Interest rate"),
                Cell.From("Model"),
                Cell.From("Underlier"),
                Cell.From("Contract")
            };
            settings.Format.Bold = _preferences.ColumnDisplay == ColumnDisplay.ColumnHeadersBold;
            Display(settings, cell.Offset(2, 0));

            const int labelCount = 7;
            // The order of these seven cells is fixed, because CreateOptionColumn refers to them
            // by index. Cell 1, the last price, is the only one it skips.
            var header = new Column(labelCount);
            header.Add(Cell.From(symbol.Leaf.Symbol));
            header.Add(new Cell(new GenericFormula("GvQuote")
            {
                new CellReference(header[0], ReferenceType.Absolute),
                Cell.From("Last")
            }));
            // A missing volatility or interest rate leaves an empty cell rather than a zero.
            header.Add(
                symbol.SelectedVolatility is { } vol
                    ? new Cell(new PrimitiveValue<double>(vol))
                    : Cell.From(string.Empty)
            );
            header.Add(
                _options.InterestRate is { } ir
                    ? new Cell(new PrimitiveValue<double>(ir))
                    : Cell.From(string.Empty)
            );
            header.Add(Cell.From(symbol.SelectedOptionChainModel != null ? symbol.SelectedOptionChainModel.Code : "bs"));
            header.Add(Cell.From(_options.Underlier is { } ul ? ul.ToDisplayName() : "Default"));
            header.Add(Cell.From(_options.Contract is { } ct ? ct.ToDisplayName() : "Default"));
            Display(header, cell.Offset(0, 1));

            var fields = _fields[index];
            fields.Format.Bold = _preferences.ColumnDisplay == ColumnDisplay.ColumnHeadersBold;
            Display(fields, cell.Offset(0, 2));

            // Both symbol columns are built first because quote columns for either side take their
            // symbol cells from them.
            var callColumn = CreateOptionColumn(header, "c", _callSymbolFields[index]);
            var putColumn = CreateOptionColumn(header, "p", _putSymbolFields[index]);

            for (var j = 0; j < _selectedFields.Count; ++j)
            {
                // Starts from the side's symbol column, which is kept as is only when the field is
                // "Symbol" itself.
                var currentColumn = _selectedFields[j].Position == "c" ? callColumn : putColumn;

                // Points at this field's name cell in the row, so the formula reads the field name
                // from the sheet.
                WithValue reference = LazyValue.From(
                    fields,
                    j,
                    ReferenceType.AbsoluteRow
                );
                var fieldFormat = OptionChainFields.GetFormat(_selectedFields[j].Field);

                if (
                    OptionChainFields.QuoteFields.Contains(
                        _selectedFields[j].Field
                    )
                )
                {
                    // Quote fields are looked up per option symbol with GvQuote instead of through
                    // GvOptionChain.
                    currentColumn = CreateQuoteColumn(
                        reference,
                        currentColumn,
                        fieldFormat
                    );
                }
                else if (
                    _selectedFields[j].Field != "Symbol"
                )
                {
                    currentColumn = CreateOptionColumn(
                        header,
                        _selectedFields[j].Position,
                        reference
                    );
                }

                // The number format comes from the field's format and the chosen precision, and is
                // set on whichever column was picked, including the shared symbol column.
                var numberFormat = Utilities.GetFieldNumberFormat(
                    fieldFormat,
                    _preferences.Precision
                );
                currentColumn.Format.NumberFormat = numberFormat;
                // Columns start one cell below the name row, and column j sits under name cell j,
                // two columns in.
                Display(currentColumn, cell.Offset(1, j + 2));
            }
        }

        private Column CreateOptionColumn(Column references, string callOrPut, WithValue fieldCell)
        {
            // One cell per strike offset from -AtmCount to +AtmCount, so AtmCount 3 gives 7 cells
            // with offsets -3 to 3.
            var options = 2 * _options.AtmCount + 1;
            var result = new Column(options);
            for (var i = 0; i < options; i++)
            {
                // The arguments are the symbol, AtmCount, the offset, "c" or "p", the field, and
                // the header's volatility, interest rate, model, underlier and contract cells, all
                // absolute.
                var formula = new GenericFormula("GvOptionChain")
                {
                    new CellReference(references[0], ReferenceType.Absolute),
                    new PrimitiveValue<int>(_options.AtmCount),
                    new PrimitiveValue<int>(i - _options.AtmCount),
                    new StringValue(callOrPut),
                    fieldCell,
                    new CellReference(references[2], ReferenceType.Absolute),
                    new CellReference(references[3], ReferenceType.Absolute),
                    new CellReference(references[4], ReferenceType.Absolute),
                    new CellReference(references[5], ReferenceType.Absolute),
                    new CellReference(references[6], ReferenceType.Absolute)
                };

                result.Add(new Cell(formula));
            }

            return result;
        }

        private Column CreateQuoteColumn(WithValue fieldCell, Column symbols, CellFormat format)
        {
            var options = 2 * _options.AtmCount + 1;
            var result = new Column(options);
            for (var i = 0; i < options; i++)
            {
                // Cell i quotes the option symbol in cell i of the given symbol column for the
                // referenced field.
                var formula = new GenericFormula("GvQuote")
                {
                    LazyValue.From(symbols, i, ReferenceType.Absolute),
                    fieldCell
                };

                // Time fields are wrapped for local or publisher time zone display. For any other
                // TimeZoneDisplay value the plain GvQuote is kept.
                if (format == CellFormat.Time)
                {
                    if (_preferences.TimeZoneDisplay == TimeZoneDisplay.Local)
                    {
                        formula = new GenericFormula("GvLocal")
                        {
                            formula,
                            PrimitiveValue.From(true)
                        };
                    }
                    else if (_preferences.TimeZoneDisplay == TimeZoneDisplay.Publisher)
                    {
                        // The publisher variant also needs the option symbol as its first
                        // argument.
                        formula = new GenericFormula("GvPublisher")
                        {
                            LazyValue.From(
                                symbols,
                                i,
                                ReferenceType.Absolute
                            ),
                            formula,
                            PrimitiveValue.From(true)
                        };
                    }
                }

                result.Add(new Cell(formula));
            }

            return result;
        }

        /// <summary>
        /// "Put Bid" gives ("p", "Bid"). A name with neither prefix, such as "Bid", counts as a
        /// call field.
        /// </summary>
        private (string, string) SplitField(string field)
        {
            if (field.StartsWith("Call "))
            {
                return ("c", field.Substring("Call ".Length));
            }

            if (field.StartsWith("Put "))
            {
                return ("p", field.Substring("Put ".Length));
            }

            return ("c", field);
        }

        private WithValue SymbolFieldAt(Row fields, int index)
        {
            if (index > -1)
            {
                // The reference keeps an absolute row, pointing at the name cell at this index.
                return LazyValue.From(fields, index, ReferenceType.AbsoluteRow);
            }

            return Cell.From("Symbol");
        }

        private void Display(IRange range, Point position)
        {
            // The position is set on the range object itself, and ranges accumulate in the order
            // Display is called.
            range.Position = position;
            _allRanges.Add(range);
        }
    }
}
