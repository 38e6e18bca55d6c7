/*
 * Turns per-symbol property lists into a worksheet table. SymbolPropertiesTableData gathers each
 * symbol's properties into an immutable dictionary and counts them. SymbolPropertiesLayoutManager
 * then lazily yields ranges at offsets from an anchor cell: a summary formula cell, a header row
 * of symbols, a column of property names, and one value row per property. In vertical direction
 * every range except the summary cell is transposed around the anchor.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Text;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public class SymbolPropertiesTableData
    {
        public SymbolPropertiesTableData(
            IEnumerable<string> properties,
            IEnumerable<(string Symbol, IEnumerable<SymbolProperty> Properties)> symbols)
        {
            // The array is sized from the symbols count before the loop enumerates symbols again,
            // so the sequence must yield the same items both times. Otherwise builderIndex
            // overruns the array or leaves null slots.
            var symbolsDataBuilder = new SymbolPropertiesData[symbols.Count()];
            var builderIndex = 0;

            var totalSymbolPropertiesCount = 0;
            foreach (var (symbol, symbolProperties) in symbols)
            {
                var dictionary = new Dictionary<string, object?>();
                // Later entries overwrite earlier ones, so a duplicate property key keeps its last
                // value.
                foreach (var property in symbolProperties.Safe())
                    dictionary[property.Key] = property.Value;

                // An empty dictionary maps to the shared Empty instance instead of building a new
                // immutable one.
                var immutableDictionary = dictionary.Count > 0
                    ? dictionary.ToImmutableDictionary()
                    : ImmutableDictionary<string, object?>.Empty;

                // Distinct keys are summed across symbols; symbols with 2 and 0 properties give 2.
                // The layout uses this total to decide whether to emit the header row.
                totalSymbolPropertiesCount += immutableDictionary.Count;

                symbolsDataBuilder[builderIndex++] = new SymbolPropertiesData(symbol, immutableDictionary);
            }

            Data = symbolsDataBuilder;
            // A list that is already an IReadOnlyList is kept by reference, any other sequence is
            // materialized into an array, and null becomes an empty array.
            Properties = properties is IReadOnlyList<string> tmpProperties ? tmpProperties : properties?.ToArray() ?? EmptyArray<string>.Instance;

            TotalSymbolPropertiesCount = totalSymbolPropertiesCount;
        }

        public IReadOnlyList<SymbolPropertiesData> Data { get; }
        public IReadOnlyList<string> Properties { get; }
        public int TotalSymbolPropertiesCount { get; }
    }

    public class SymbolPropertiesData
    {
        public SymbolPropertiesData(string symbol, ImmutableDictionary<string, object?> properties)
        {
            // The symbol must not be null, but a null properties dictionary is replaced by the
            // empty one.
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));

            Symbol = symbol;
            Properties = properties ?? ImmutableDictionary<string, object?>.Empty;
        }

        public string Symbol { get; }
        public ImmutableDictionary<string, object?> Properties { get; }
    }

    internal class SymbolPropertiesLayoutManager : LayoutManager
    {
        private readonly SymbolPropertiesTableData _tableData;
        private readonly bool _setFormatting;
        private readonly QuotesDirection _direction;

        public SymbolPropertiesLayoutManager(
            SymbolPropertiesTableData tableData,
            bool setFormatting,
            QuotesDirection direction)
        {
            ExceptionHelpers.ThrowIfNull(tableData, nameof(tableData));

            _tableData = tableData;
            _setFormatting = setFormatting;
            _direction = direction;
        }

        /// <summary>
        /// This is an iterator, so ranges are built only as the caller enumerates them. With 3
        /// properties, the value rows sit at offsets (1,1), (2,1) and (3,1) beside the names
        /// column, which starts at (1,0).
        /// </summary>
        public IEnumerable<IRange> RangesFor(Point cell)
        {
            // Bold headers and the symbol background apply only when _setFormatting is true;
            // otherwise the default formats remain.
            var headersFormat = RangeFormat.GetDefault();
            if (_setFormatting)
                headersFormat.Bold = true;

            var propertiesFormat = RangeFormat.GetDefault();
            if (_setFormatting)
                propertiesFormat.Background = Colors.SymbolBackground;

            var headerFormat = RangeFormat.GetDefault();

            var properties = _tableData.Properties;

            // The summary cell is always emitted, even with no symbols or properties. For 2
            // symbols, 3 properties and vertical direction, its arguments are 2, 3 and "Vertical".
            var mainValues = new GenericFormula("GvSymbolProperties");
            mainValues.Add(PrimitiveValue.From(_tableData.Data.Count));
            mainValues.Add(PrimitiveValue.From(properties.Count));
            mainValues.Add(new StringValue(_direction.ToString()));

            var mainValuesRow = new Row(new[] { new Cell(mainValues) })
            {
                Position = cell.Offset(0, 0),
            };

            // This range is never transposed, so it stays on the anchor in both directions.
            yield return mainValuesRow;

            // The header row is skipped when no symbol has any property, even if symbols exist.
            if (_tableData.TotalSymbolPropertiesCount > 0)
            {
                var headersRow = new Row(GetSymbolHeadersRow().Select(x => new Cell(x)));
                headersRow.Position = cell.Offset(0, 1);
                headersRow.Format = headersFormat;
                yield return TransposeIfNeeded(headersRow, cell);
            }

            if (properties.Count > 0)
            {
                var propertiesColumn = new Column(properties.Select(x => Cell.From(x)));
                propertiesColumn.Position = cell.Offset(1, 0);
                propertiesColumn.Format = propertiesFormat;
                yield return TransposeIfNeeded(propertiesColumn, cell);

                // Row i is placed at offset i+1 so it lines up with the i-th name in the
                // properties column, which starts at offset 1.
                for (var i = 0; i < properties.Count; i++)
                {
                    var row = new Row(GetPropertyRow(properties[i]));
                    row.Position = cell.Offset(i + 1, 1);
                    yield return TransposeIfNeeded(row, cell);
                }
            }
        }

        /// <summary>
        /// Transposing around the anchor swaps the offsets of each range it is applied to, which
        /// turns the horizontal layout into the vertical one.
        /// </summary>
        private IRange TransposeIfNeeded(IRange range, Point cell) =>
            _direction == QuotesDirection.Vertical ? range.Transpose(cell) : range;

        private IEnumerable<WithValue> GetSymbolHeadersRow()
        {
            foreach (var symbolsData in _tableData.Data)
            {
                // The symbol text is escaped before it is wrapped as the description formula's
                // string argument.
                yield return new GvDescriptionFormula(new StringValue(symbolsData.Symbol.Escape()), false, EmptyArray<WithValue>.Instance);
            }
        }

        private IEnumerable<Cell> GetPropertyRow(string property)
        {
            foreach (var symbolsData in _tableData.Data)
            {
                // A missing key and a null value both produce an empty-string cell. Every row
                // therefore holds exactly one cell per symbol and stays aligned with the header
                // row.
                if (symbolsData.Properties.TryGetValue(property, out var value) && value is not null)
                    yield return Cell.From(value.ToString());
                else
                    yield return Cell.From("");
            }
        }
    }
}
