/*
 * Reads a symbol-properties table with one header row, exposing the headers, the first column and
 * each later column through caller-supplied transformers. The counts and quotes direction come
 * from TableFinder when they are not given. The base orientation flag is set for SymbolsInColumn.
 */
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using System;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class SymbolPropertiesTableReader : TableReader
    {
        public SymbolPropertiesTableReader(Range tableRange, int propertiesCount, int symbolsCount,
            QuotesDirection direction) : base(tableRange, direction == QuotesDirection.SymbolsInColumn)
        {
            Direction = direction;
            SymbolsCount = symbolsCount;
            PropertiesCount = propertiesCount;
        }

        public QuotesDirection Direction { get; }

        public int PropertiesCount { get; }

        public int SymbolsCount { get; }

        public override int TableTopRowsCount => 1;

        public ArrayReader<T> GetTableHeaders<T>(CellTransformer<T> transformer) => GetRowFrom(0, 1, transformer);

        public ArrayReader<T> GetPropertyNames<T>(CellTransformer<T> transformer) =>
            GetColumnFrom(0, 1, transformer);

        /// <summary>
        /// fieldNo is offset past column 0, and reading starts at index 1, below the header row.
        /// </summary>
        public ArrayReader<T> GetPropertyValues<T>(int fieldNo, CellTransformer<T> transformer) =>
            GetColumnFrom(fieldNo + 1, 1, transformer);

        public static SymbolPropertiesTableReader From(Range range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            var firstCell = ExcelUtilities.FirstCell(range);

            if (TableFinder.TryGetSymbolPropertiesInfo(firstCell, out var propertiesCount, out var symbolsCount,
                out var direction))
                return ReaderFrom(range, symbolsCount, propertiesCount, direction);

            // The error message names the first cell's address, not the whole range.
            throw ExceptionHelpers.CreateArgument(
                $"Given range ({firstCell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]}) is not a Table.");
        }

        public static SymbolPropertiesTableReader From(Range range, int propertiesCount, int symbolsCount,
            QuotesDirection direction)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            // This overload hands ReaderFrom the first cell rather than the whole range.
            return ReaderFrom(ExcelUtilities.FirstCell(range), propertiesCount, symbolsCount, direction);
        }

        static SymbolPropertiesTableReader ReaderFrom(Range range, int propertiesCount, int symbolsCount,
            QuotesDirection direction)
        {
            Range firstCell = ExcelUtilities.FirstCell(range);

            // Only a single cell is resized; a larger range is kept as the table's extent.
            if (range.Cells.Count == 1)
            {
                // Example: 5 properties and 3 symbols give 6 rows by 4 columns for
                // SymbolsInColumn, and the transposed 4 rows by 6 columns otherwise.
                int rows = propertiesCount + 1;
                int columns = symbolsCount + 1;
                range = direction == QuotesDirection.SymbolsInColumn
                    ? firstCell.Resize[rows, columns]
                    : firstCell.Resize[columns, rows];
            }

            return new SymbolPropertiesTableReader(range, propertiesCount, symbolsCount, direction);
        }
    }
}
