/*
 * Builds a reader over a Curve series table described by CurveSeriesInfo. It exposes header,
 * field-name, key-column and field-value reads, plus the table's frequency, time-zone display and
 * intraday flag. The single-argument From obtains the info from the first cell through TableFinder
 * and throws an argument exception when none is found. Both From overloads go through ReaderFrom,
 * which sizes the range only when a single cell was given.
 */
using System;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class CurveSeriesTableReader : TableReader
    {
        readonly CurveSeriesInfo _info;

        CurveSeriesTableReader(Range tableRange, CurveSeriesInfo info) : base(tableRange,
            info.Preferences.QuotesDirection == QuotesDirection.SymbolsInRow)
        {
            _info = info;
            // With no frequency type, Frequency stays null. A missing week start falls back to
            // Monday.
            Frequency = info.FrequencyType == null
                ? null
                : new VeldeliaSymbolFrequency((VeldeliaSymbolFrequencyType)info.FrequencyType, info.Compression,
                    info.WeekStart ?? VeldeliaWeeklyFrequencyDay.Monday);
        }

        /// <summary>
        /// There is one more top row when curve dates sit in a separate row, so GetFieldNames reads
        /// row 2 instead of row 1.
        /// </summary>
        public override int TableTopRowsCount => _info.Preferences.CurveDatesInSeparateRow ? 3 : 2;

        public VeldeliaSymbolFrequency Frequency { get; }

        public TimeZoneDisplay TimeZone => _info.Preferences.TimeZoneDisplay;

        public bool IsIntraday => _info.IsIntraday;

        public ArrayReader<string> GetTableHeaders() => GetRowFrom(0, 1, CellTransformers.Formula);

        public ArrayReader<object> GetFieldNames()
            => GetRowValuesFrom(_info.Preferences.CurveDatesInSeparateRow ? 2 : 1, 1);

        public ArrayReader<object> GetKeyColumnValues() => GetColumnValuesFrom(0, TableTopRowsCount);

        /// <summary>
        /// fieldNo is offset by one past the key column, and values start below the top rows.
        /// </summary>
        public ArrayReader<object> GetFieldValues(int fieldNo) => GetColumnValuesFrom(fieldNo + 1, TableTopRowsCount);

        public static CurveSeriesTableReader From(Range range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            if (TableFinder.TryGetCurveSeriesInfo(ExcelUtilities.FirstCell(range), out CurveSeriesInfo info))
                return ReaderFrom(range, info);

            throw ExceptionHelpers.CreateArgument(
                $"Given range ({range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]}) is not a Curve series table.");
        }
        public static CurveSeriesTableReader From(Range range, CurveSeriesInfo info)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));
            ExceptionHelpers.ThrowIfNull(info, nameof(info));

            return ReaderFrom(range, info);
        }

        static CurveSeriesTableReader ReaderFrom(Range range, CurveSeriesInfo info)
        {
            Range displayRange = range;
            Range firstCell = ExcelUtilities.FirstCell(range);

            // A range larger than one cell is taken as the table's extent as given.
            if (range.Cells.Count == 1)
            {
                // Example: 4 results and 20 dates, with dates in a separate row, give 5 columns
                // and 23 rows. SymbolsInColumn swaps these to 5 rows and 23 columns.
                int columns = (info.NumberOfResults + 1);
                int rows = info.NumberOfDates + (info.Preferences.CurveDatesInSeparateRow ? 3 : 2);

                if (info.Preferences.QuotesDirection == QuotesDirection.SymbolsInColumn)
                {
                    int l = rows;
                    rows = columns;
                    columns = l;
                }

                displayRange = firstCell.Resize[rows, columns];
            }

            return new CurveSeriesTableReader(displayRange, info);
        }
    }
}
