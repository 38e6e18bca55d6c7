/*
 * Lays out a live quote block on a sheet grid. It puts a GvQuoteInfo marker cell at the anchor,
 * the field names across the row to its right, the symbols down the first column, and one GvQuote
 * or GvOptionAnalytics formula for each symbol and field. Subclasses choose each field's formula
 * type, prune parameters per field, adjust time formulas and format cells, and supply the reference
 * mapper through CreateMapper. Every positioned range is collected in _allRanges, and for
 * SymbolsInColumns all of them are transposed about the anchor at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Text;

namespace Storm.Layout
{
    public abstract class AbstractQuoteLayoutManager : LayoutManager
    {
        /// <summary>
        /// Every range placed by Display, in placement order; RangesFor transposes and returns this
        /// list.
        /// </summary>
        private readonly List<IRange> _allRanges;
        protected readonly Column _symbols;
        private readonly Row _fields;
        private readonly string _description;
        /// <summary>
        /// Made by CreateMapper; InsertData uses it to choose the row and column reference types.
        /// </summary>
        protected ReferenceMapper _mapper;
        protected readonly IInsertQuoteOptions _preferences;
        protected readonly ISelectedSymbol[] _selectedSymbols;
        protected readonly string[] _selectedFields;
        private readonly bool _ignoreErrors;

        protected enum QuoteFieldType
        {
            OptionAnalytics,
            QuoteValue,

            Option = OptionAnalytics,
            Single = QuoteValue
        }

        protected abstract ReferenceMapper CreateMapper();

        protected abstract QuoteFieldType GetQuoteFieldType(string field);

        protected abstract IEnumerable<WithValue> RemoveIfOldVersion(IEnumerable<WithValue> parameters, string field);

        protected abstract GenericFormula ModifyIfTime(int i, int j, GenericFormula formula);

        protected abstract void FormatRow(int i, int j, Row row, Point offsetCell);

        private bool HasAnyOptionAnalyticFields()
        {
            return _selectedFields.Select(GetQuoteFieldType).Any(ft => ft == QuoteFieldType.OptionAnalytics);
        }
          
        /// <summary>
        /// Removes only the space character; tabs and other whitespace are kept.
        /// </summary>
        protected static string RemoveSpaces(string str)
        {
            return new string(str.ToCharArray().Where(s => s != ' ').ToArray());
        }

        public AbstractQuoteLayoutManager(IInsertQuoteOptions preferences, IEnumerable<ISelectedSymbol> symbols, IEnumerable<string> fields, string description)
            : this(preferences, symbols, fields, description, false)
        {
        }

        /// <summary>
        /// With ignoreErrors, each quote formula asks the server to ignore the symbol's errors (its argument after the precision).
        /// </summary>
        public AbstractQuoteLayoutManager(IInsertQuoteOptions preferences, IEnumerable<ISelectedSymbol> symbols, IEnumerable<string> fields, string description, bool ignoreErrors)
        {
            _ignoreErrors = ignoreErrors;
            _preferences = preferences;
            _allRanges = new List<IRange>();
            var fm = new FormatMaker(null);
            _symbols = GetSymbolsColumn(symbols);
            _symbols.Format = fm.Symbols;
            _fields = new Row(fields.Select(field => Cell.From(field)));

            _selectedSymbols = symbols.ToArray();
            _selectedFields = fields.ToArray();
            _description = description;
            _mapper = CreateMapper();
        }

        protected IInsertQuoteOptions Preferences => _preferences;

        protected string[] SelectedFields => _selectedFields;

        protected Column Symbols => _symbols;

        protected ISelectedSymbol[] SelectedSymbols => _selectedSymbols;

        protected ReferenceMapper Mapper => _mapper;

        /// <summary>
        /// Assumes each selected symbol's Leaf is a MarketSymbol, because the cast throws
        /// otherwise.
        /// </summary>
        protected virtual Column GetSymbolsColumn(IEnumerable<ISelectedSymbol> symbols)
        {
            return new Column(symbols.Select(symbol => Cell.From(((MarketSymbol)symbol.Leaf).Symbol.Escape())));
        }

        public IEnumerable<IRange> RangesFor(Point cell)
        {

            InsertMarker(cell);
            
            // Positions use Offset(rows, columns), so the field row sits on the marker's row,
            // starting one column right of the anchor.
            if (_preferences.ColumnDisplay != ColumnDisplay.None)
            {
                _fields.Format.Bold = _preferences.ColumnDisplay == ColumnDisplay.Bold;
                Display(_fields, cell.Offset(0, 1));
            }
            // Example: with the anchor at row 5, an empty line below the header puts the first
            // symbol at row 7, otherwise at row 6; data starts one column to the right of the
            // symbols.
            Point dataPosition = _preferences.ShowEmptyLineBelowHeader ? cell.Offset(2, 0) : cell.Offset(1, 0);
            Display(_symbols, dataPosition);
            InsertData(dataPosition.Offset(0, 1));

            // Transposition runs after every range is placed, so the marker, the labels and the
            // data all flip about the same anchor.
            if (_preferences.QuotesDirection == QuotesDirection.SymbolsInColumns)
            {
                for (int i = 0; i < _allRanges.Count; i++)
                {
                    _allRanges[i] = _allRanges[i].Transpose(cell);
                }
            }

            return _allRanges;
        }

        private void InsertMarker(Point cell)
        {
            var markerRow = new Row(1);
            var formula = new GenericFormula("GvQuoteInfo");
            formula.Add(new StringValue(_description.Trim('"')));
            markerRow.Add(new Cell(formula));

            markerRow.Format.VerticalAlignment = XlVAlign.xlVAlignCenter;
            markerRow.Format.HorizontalAlignment = XlHAlign.xlHAlignCenter;

            Display(markerRow, cell);
        }

        private void InsertData(Point cell)
        {
            int height = _symbols.Height;

            for (int i = 0; i < _fields.Length; i++)
            {
                // The option block is appended to every cell, GvQuote cells included, as soon as
                // any selected field is option analytics.
                bool includeOptionInfo = HasAnyOptionAnalyticFields();

                for (int j = 0; j < height; j++)
                {
                    GenericFormula formula;
                    if (GetQuoteFieldType(_selectedFields[i]) == QuoteFieldType.QuoteValue)
                    {
                        formula = new GenericFormula("GvQuote");
                    }
                    else if (GetQuoteFieldType(_selectedFields[i]) == QuoteFieldType.OptionAnalytics)
                    {
                        formula = new GenericFormula("GvOptionAnalytics");
                    }
                    else
                    {
                        formula = new GenericFormula("GvQuote");
                    }
                    // The symbol reference uses the mapper's row type and the field reference uses
                    // its column type, so each formula points at its own label cells.
                    formula.Add(new CellReference(_symbols[j], _mapper.Type(ReferenceType.Row)));
                    formula.Add(new CellReference(_fields[i], _mapper.Type(ReferenceType.Column)));
                    
                    var par = new Parameters(_selectedSymbols[j].AsSymbolData(QueryContexts.Quote));
                    foreach (var p in RemoveIfOldVersion(par.Quotes(), _selectedFields[i]))
                        formula.Add(p);
                    if (_ignoreErrors)
                        formula.Add(PrimitiveValue.From(true));

                    // Option arguments follow the "<oa>" tag in a fixed order: contract price,
                    // underlying price, model code, interest rate, volatility. A non-positive rate
                    // or a null volatility is passed as a null string so that later arguments keep
                    // their positions.
                    if (includeOptionInfo)
                    {
                        formula.Add(new StringValue("<oa>"));
                        formula.Add(new StringValue(_preferences.ContractPriceSelection.ToString()));
                        formula.Add(new StringValue(_preferences.UnderlyingPriceSelection.ToString()));
                        formula.Add(new StringValue(_preferences.OptionCalculationModelCode));
                        
                        if (_preferences.InterestRate > 0d)
                            formula.Add(PrimitiveValue.From(_preferences.InterestRate));
                        else
                            formula.Add(new StringValue(null));

                        if (_selectedSymbols[j].SelectedOptionVolatility != null)
                            formula.Add(PrimitiveValue.From(_selectedSymbols[j].SelectedOptionVolatility));
                        else
                            formula.Add(new StringValue(null));
                    }

                    formula = ModifyIfTime(i, j, formula);

                    var row = new Row(1);
                    row.Add(new Cell(formula));

                    // Example: field 1 with symbol 2 lands two rows below and two columns right of
                    // the first symbol's cell, because this cell is already one column past the
                    // symbols.
                    var cellToInsert = cell.Offset(j, i);
                    FormatRow(i, j, row, cellToInsert);

                    Display(row, cellToInsert);
                }
            }
        }

        private void Display(IRange range, Point position)
        {
            range.Position = position;
            _allRanges.Add(range);
        }
    }
}
