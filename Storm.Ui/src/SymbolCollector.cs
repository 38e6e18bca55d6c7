using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;
using FormulaParser = Storm.FormulaParser;

namespace Storm.Ui
{
    /// <summary>
    /// Reads the symbols of a table back from its cells, from its marker cell: the formulas its layout wrote (each
    /// symbol's data formulas, descriptions and field names), for the dialogs that reopen a table (<see cref="TableUi"/>),
    /// the refresh (<see cref="TableRefresher"/>) and the integrity check (<see cref="Utilities.CheckTableIntegrity"/>).
    /// </summary>
    internal sealed class SymbolCollector
    {
        private static readonly Regex __movingAverageHeader = new Regex(@"^MA \d+$");
        private static readonly HashSet<string> __historyFormulas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GvDaily", "GvWeekly", "GvMonthly", "GvQuarterly", "GvYearly", "GvContractsMonthly", "GvIntraday"
        };

        private readonly Range _cell;

        public SymbolCollector(Range cell)
        {
            _cell = cell;
        }

        /// <summary>
        /// The symbols of a history table or chart, each with its fields in their order: read from the first data
        /// formula of each column (the symbol, its conversions and parameters), else from the column's description and
        /// field name. The moving average columns that follow each symbol's fields are no fields.
        /// </summary>
        public IEnumerable<SymbolData> Collect(IHistoryOptions options, int leafs, int fields, ChartType? chartType, LegacyPreferences legacyPreferences)
        {
            var preferences = options.Preferences;
            var transposed = preferences.QuotesDirection == QuotesDirection.SymbolsInColumns;
            var showsFields = preferences.ColumnDisplay != ColumnDisplay.Intraday;
            var dataRow = !showsFields ? 1 : preferences.ShowEmptyLineBelowHeader ? 3 : 2;
            var columns = fields + leafs * (options.MovingAverageIntervals?.Count ?? 0);

            var symbols = new List<SymbolData>();
            for (var column = 1; column <= columns; column++)
            {
                var header = showsFields ? Convert.ToString(Cell(transposed, 1, column).Value2) : null;
                if (header != null && __movingAverageHeader.IsMatch(header))
                    continue;

                var formula = FindHistoryFormula(transposed, dataRow, column, legacyPreferences.Precision);
                var symbol = formula?.SymbolData ?? FromDescription(Cell(transposed, 0, column), legacyPreferences.Precision);
                var field = formula?.Field ?? header;
                if (symbol == null)
                    continue;

                var last = symbols.LastOrDefault();
                if (last == null || !last.EqualsNoField(symbol) || last.SelectedFields.Contains(field))
                {
                    symbols.Add(symbol);
                    last = symbol;
                }

                if (!string.IsNullOrEmpty(field))
                    last.SelectedFields.Add(field);
            }

            return symbols;
        }

        /// <summary>
        /// The symbols of a table of the first versions (<see cref="Utilities.IsOldVersion"/>), whose cells hold values:
        /// each symbol from its description, its fields from the field names below it.
        /// </summary>
        public IEnumerable<SymbolData> ExtractOldSymbols(IPreferences preferences, LegacyPreferences legacyPreferences)
        {
            var transposed = preferences.QuotesDirection == QuotesDirection.SymbolsInColumns;
            var symbols = new List<SymbolData>();
            for (var column = 1; ; column++)
            {
                var description = Cell(transposed, 0, column);
                var header = Convert.ToString(Cell(transposed, 1, column).Value2);
                if (string.IsNullOrEmpty(header))
                    break;

                var symbol = FromDescription(description, legacyPreferences.Precision);
                if (symbol != null && (symbols.Count == 0 || symbols[symbols.Count - 1].Symbol != symbol.Symbol))
                    symbols.Add(symbol);
                if (symbols.Count > 0 && !__movingAverageHeader.IsMatch(header))
                    symbols[symbols.Count - 1].SelectedFields.Add(header);
            }

            return symbols;
        }

        /// <summary>
        /// The symbols of a quote (or moneyness) table, from the first quote formula of each of its rows.
        /// </summary>
        public IEnumerable<QuoteSymbolData> CollectQuotes(IInsertQuoteOptions options, int count)
        {
            var transposed = options.QuotesDirection == QuotesDirection.SymbolsInColumns;
            var first = options.ShowEmptyLineBelowHeader ? 2 : 1;
            var symbols = new List<QuoteSymbolData>();
            for (var row = first; row < first + count; row++)
            {
                var cell = Cell(transposed, row, 1);
                if (Utilities.TryGetFormula(cell, out var formula) && FormulaParser.IsGvFormula(formula, out var name) && name == "GvQuote")
                    symbols.Add(FormulaParser.ParseQuote(formula, options.Precision, Evaluator(cell.Worksheet), out _));
            }

            return symbols;
        }

        /// <summary>
        /// The fields of a quote table, from the field names beside its marker (below it when transposed).
        /// </summary>
        public List<FieldSpec> CollectQuoteFields(bool transposed)
        {
            var fields = new List<FieldSpec>();
            for (var column = 1; Convert.ToString(Cell(transposed, 0, column).Value2) is string name && name.Length > 0; column++)
                fields.Add(new FieldSpec(name, name, name, FieldValueType.Double));
            return fields;
        }

        /// <summary>
        /// The fields of a moneyness table (<see cref="MoneynessTableReader"/> reads them alike).
        /// </summary>
        public IEnumerable<string> CollectMoneynessFields(bool rowWise) => MoneynessTableReader.DetectMoneynessFields(_cell, rowWise);

        /// <summary>
        /// The symbol of a matrix, from its first forward curve formula.
        /// </summary>
        public ForwardCurveFormula CollectMatrixSymbols(IInsertQuoteOptions options)
        {
            for (var row = 0; Cell(false, row, 0).Value2 != null || Cell(false, row, 1).Value2 != null || row == 0; row++)
                for (var column = 0; column == 0 || Cell(false, row, column).Value2 != null || Cell(false, row, column).Formula is string { Length: > 0 }; column++)
                {
                    var cell = Cell(false, row, column);
                    if (Utilities.TryGetFormula(cell, out var formula) && FormulaParser.IsGvFormula(formula, out var name) && name == "GvForwardCurve")
                        return FormulaParser.ParseForwardCurve(formula, options.Precision, Evaluator(cell.Worksheet));
                }

            return null;
        }

        /// <summary>
        /// The symbols of a forward curve table, each with its curve date, from the first forward curve formula of each
        /// symbol's column.
        /// </summary>
        public IEnumerable<(SymbolData Symbol, ICurveDate CurveDate, ICurveDate CurveDateTo)> CollectFowardCurveSymbols(
            IInsertQuoteOptions options, int count, bool curveDatesInSeparateRow, bool automaticallyDetectDateRanges, bool skipWeekends)
        {
            var transposed = options.QuotesDirection == QuotesDirection.SymbolsInColumns;
            var symbols = new List<(SymbolData, ICurveDate, ICurveDate)>();
            for (var column = 1; column <= count; column++)
            {
                var cell = Cell(transposed, curveDatesInSeparateRow ? 3 : 2, column);
                if (Utilities.TryGetFormula(cell, out var formula) && FormulaParser.IsGvFormula(formula, out var name) && name == "GvForwardCurve")
                {
                    var curve = FormulaParser.ParseForwardCurve(formula, options.Precision, Evaluator(cell.Worksheet));
                    symbols.Add((curve.SymbolData, curve.CurveDate, curve.CurveDate));
                }
            }

            return symbols;
        }

        /// <summary>
        /// The symbols of a curve series table, from its header formulas: the columns of one symbol, field and value type
        /// side by side make one symbol over their curve dates, from the first to the last.
        /// </summary>
        public IEnumerable<(SymbolData Symbol, ICurveDate CurveDateFrom, ICurveDate CurveDateTo)> CollectCurveSeriesSymbols(
            VeldeliaSymbolFrequency frequency, ICurveSeriesPreferences preferences, int count)
        {
            // The headers run along the marker's row, or down its column when the symbols are in rows
            var down = preferences.QuotesDirection == QuotesDirection.SymbolsInRows;
            var symbols = new List<(SymbolData Symbol, ICurveDate CurveDateFrom, ICurveDate CurveDateTo)>();
            CurveSeriesHeaderFormula last = null;
            for (var column = 1; ; column++)
            {
                var cell = down ? _cell.Offset[column, 0] : _cell.Offset[0, column];
                if (!Utilities.TryGetFormula(cell, out var formula) || !FormulaParser.IsGvFormula(formula, out var name) || name != "GvCurveSeriesHeader")
                    break;

                var header = FormulaParser.ParseCurveSeriesHeaderFormula(formula, Evaluator(cell.Worksheet), preferences.Precision);
                if (last != null && last.Symbol == header.Symbol && last.Field == header.Field && last.ValueType == header.ValueType)
                    symbols[symbols.Count - 1] = (symbols[symbols.Count - 1].Symbol, symbols[symbols.Count - 1].CurveDateFrom, header.CurveDate);
                else if (symbols.Count < count)
                    symbols.Add((new SymbolData(new SymbolDataBuilder
                    {
                        Symbol = header.Symbol,
                        Field = header.Field,
                        CurveVersion = header.CurveVersion,
                        Frequency = header.Frequency,
                        Conversions = header.Conversions,
                        ValueType = header.ValueType,
                        RescaleAggregation = (header.RescaleParam as RescaleAggregationParam)?.AggregationType,
                        RescaleInterpolation = (header.RescaleParam as RescaleInterpolationParam)?.Interpolation
                    }), header.CurveDate, header.CurveDate));
                else
                    break;
                last = header;
            }

            return symbols;
        }

        /// <summary>
        /// The symbols of a table (<see cref="TableLayoutManager"/>): each from its header formula, with the field names of
        /// its columns.
        /// </summary>
        public IEnumerable<TableData.SymbolData> CollectTableFormulas(MarkerData markerData)
        {
            var transposed = markerData.QuotesDirection == QuotesDirection.Horizontal;
            var headers = new List<(TableHeaderFormula Header, List<string> Fields)>();
            for (var column = 1; column <= markerData.NumberOfColumns; column++)
            {
                var cell = Cell(transposed, 0, column);
                var field = Convert.ToString(Cell(transposed, 1, column).Value2);
                if (Utilities.TryGetFormula(cell, out var formula) && FormulaParser.IsGvFormula(formula, out var name) && name == "GvTableHeader")
                    headers.Add((FormulaParser.ParseTableHeaderFormula(formula, Evaluator(cell.Worksheet)), new List<string>()));
                if (headers.Count > 0 && !string.IsNullOrEmpty(field))
                    headers[headers.Count - 1].Fields.Add(field);
            }

            return headers.Select(h => new TableData.SymbolData(h.Header.Symbol, null, h.Fields, h.Header.DateFrom, null,
                h.Header.CurveVersion.ToString(), null, h.Header.MetadataFields, new Dictionary<string, Type>(), typeof(string), null)).ToList();
        }

        /// <summary>
        /// The keys of a table, down its first column below the key field.
        /// </summary>
        public IEnumerable<object> CollectTableKeys(int numberOfRows, QuotesDirection direction)
        {
            var transposed = direction == QuotesDirection.Horizontal;
            return Enumerable.Range(2, numberOfRows).Select(row => Cell(transposed, row, 0).Value2).ToList();
        }

        /// <summary>
        /// The key field of a table, below its marker.
        /// </summary>
        public string GetKeyField(QuotesDirection direction) =>
            Convert.ToString(Cell(direction == QuotesDirection.Horizontal, 1, 0).Value2);

        private HistoryFormula FindHistoryFormula(bool transposed, int dataRow, int column, SymbolPrecision precision)
        {
            for (var row = dataRow; ; row++)
            {
                var cell = Cell(transposed, row, column);
                if (Utilities.TryGetFormula(cell, out var formula) && FormulaParser.IsGvFormula(formula, out var name) && __historyFormulas.Contains(name))
                {
                    return FormulaParser.ParseHistory(formula, precision, Evaluator(cell.Worksheet),
                        throwOnDateError: false, cache: false, builderTuner: builder => builder.Field = null);
                }

                if (cell.Value2 == null && Cell(transposed, row, 0).Value2 == null)
                    return null;
            }
        }

        private static SymbolData FromDescription(Range cell, SymbolPrecision precision)
        {
            Utilities.TryGetFormula(cell, out var formula);
            var symbol = FormulaParser.ParseSymbolFromDescription(formula) ?? Convert.ToString(cell.Value2);
            if (string.IsNullOrEmpty(symbol))
                return null;

            return new SymbolData(new SymbolDataBuilder
            {
                Symbol = symbol,
                SelectedFields = new List<string>(),
                Conversions = new Conversions(new ConversionsBuilder { Precision = precision })
            });
        }

        /// <summary>
        /// A formula's arguments as the sheet evaluates them; an argument left out stays empty (the sheet has no value for it).
        /// </summary>
        private static Func<string, string> Evaluator(Worksheet sheet) =>
            p => string.IsNullOrWhiteSpace(p) ? string.Empty : Convert.ToString(ExcelUtilities.Evaluate(p, sheet));

        private Range Cell(bool transposed, int row, int column) => transposed ? _cell.Offset[column, row] : _cell.Offset[row, column];
    }
}
