/*
 * Reads History and Chart tables described by TableInfo, exposing symbol descriptions, field
 * headers, key-column values and per-field values through caller-supplied cell transformers. From
 * without info tries the History table info first and the Chart info second, throwing an argument
 * exception when neither matches the first cell. The overload with info sizes a single-cell range
 * from the options and the field, moving-average and period counts. The constructor then derives
 * the header and statistics row counts from the same options.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class HistoricTableReader : TableReader
    {
        readonly TableInfo _tableInfo;

        HistoricTableReader(Range tableRange, TableInfo tableInfo) : base(tableRange,
            tableInfo.Options.QuotesDirection == QuotesDirection.SymbolsInColumn)
        {
            _tableInfo = tableInfo;

            // There are two header rows when field headers are shown and one when they are hidden,
            // plus one for the empty line below the header when it is enabled.
            TableTopRowsCount = tableInfo.Options.ColumnDisplay == ColumnDisplay.DontShowColumns
                ? (tableInfo.Options.ShowEmptyLineBelowHeader ? 2 : 1)
                : (tableInfo.Options.ShowEmptyLineBelowHeader ? 3 : 2);

            // One bottom row is added for each included statistic (average, maximum, minimum,
            // standard deviation), so the count ranges from zero to four.
            TableBottomRowsCount = 0;
            if (tableInfo.Options.IncludeAverage) TableBottomRowsCount++;
            if (tableInfo.Options.IncludeMaximum) TableBottomRowsCount++;
            if (tableInfo.Options.IncludeMinimum) TableBottomRowsCount++;
            if (tableInfo.Options.IncludeStandardDeviation) TableBottomRowsCount++;
        }

        public TableInfo TableInfo => _tableInfo;

        public ArrayReader<T> GetSymbolDescriptions<T>(CellTransformer<T> transformer) => GetRowFrom(0, 1, transformer);

        public override int TableTopRowsCount { get; }

        public override int TableBottomRowsCount { get; }

        public ArrayReader<T> GetKeyColumnValues<T>(CellTransformer<T> transformer)
            => GetColumnFrom(0, TableTopRowsCount, transformer);

        public ArrayReader<T> GetFieldHeaders<T>(CellTransformer<T> transformer)
        {
            // With column headers hidden there is no header row to read, so an empty reader is
            // returned.
            if (TableInfo.Options.ColumnDisplay == ColumnDisplay.DontShowColumns) return ArrayReader<T>.Empty;
            else return GetRowFrom(1, 1, transformer);
        }

        /// <summary>
        /// fieldNo is offset by one past the key column at index 0, and reading starts below the
        /// top rows.
        /// </summary>
        public ArrayReader<T> GetFieldValues<T>(int fieldNo, CellTransformer<T> transformer)
            => GetColumnFrom(fieldNo + 1, TableTopRowsCount, transformer);

        public static HistoricTableReader From(Range range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            var firstCell = ExcelUtilities.FirstCell(range);
            if (TableFinder.TryGetTableInfo(firstCell, out TableInfo info) ||
                TableFinder.TryGetChartInfo(firstCell, out info))
                return From(range, info);
            else
                throw ExceptionHelpers.CreateArgument($"Given range ({range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]}) is not a Chart or a History table.");
        }

        public static HistoricTableReader From(Range range, TableInfo tableInfo)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));
            ExceptionHelpers.ThrowIfNull(tableInfo, nameof(tableInfo));

            // A null MovingAverageIntervals counts as no intervals. Each field takes one column
            // plus one per interval, so 3 fields with 2 intervals give 1 + 3 * 3 = 10.
            int numberOfDynamicStatsTerms = tableInfo.MovingAverageIntervals?.Length ?? 0;
            int numberOfColumns = 1 + tableInfo.NumberOfFields * (1 + numberOfDynamicStatsTerms);
            var displayRange = range;
            if (displayRange.Cells.Count == 1)
            {
                // This counts the same top and bottom rows as the constructor. Example: empty line
                // shown, columns hidden, and average and maximum included give 3 - 1 + 2 = 4, and
                // 50 periods make 54 rows.
                int resultRowCount = tableInfo.Options.ShowEmptyLineBelowHeader ? 3 : 2;
                if (tableInfo.Options.ColumnDisplay == ColumnDisplay.DontShowColumns)
                    resultRowCount--;
                if (tableInfo.Options.IncludeAverage) resultRowCount++;
                if (tableInfo.Options.IncludeMaximum) resultRowCount++;
                if (tableInfo.Options.IncludeMinimum) resultRowCount++;
                if (tableInfo.Options.IncludeStandardDeviation) resultRowCount++;

                int rows, columns;
                // SymbolsInColumn transposes the layout, putting the field columns down the rows
                // and the periods across.
                if (tableInfo.Options.QuotesDirection == QuotesDirection.SymbolsInColumn)
                {
                    rows = numberOfColumns;
                    columns = tableInfo.NumberOfPeriods + resultRowCount;
                }
                else
                {
                    rows = tableInfo.NumberOfPeriods + resultRowCount;
                    columns = numberOfColumns;
                }

                displayRange = displayRange.Resize[rows, columns];
            }

            return new HistoricTableReader(displayRange, tableInfo);
        }
    }
}
