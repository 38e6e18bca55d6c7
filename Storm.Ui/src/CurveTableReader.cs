using System;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Reads a table written by <see cref="TableLayoutManager"/> (<c>=GvTableMarker(...)</c>): the marker and description
    /// row, the key-field and field-name row, then one row a key; transposed when its quotes are horizontal.
    /// </summary>
    public sealed class CurveTableReader : TableReader
    {
        CurveTableReader(Range tableRange, MarkerData marker) : base(tableRange, marker.QuotesDirection != QuotesDirection.Horizontal)
        {
            Marker = marker;
        }

        public MarkerData Marker { get; }

        public override int TableTopRowsCount => 2;

        public ArrayReader<T> GetDescriptions<T>(CellTransformer<T> transformer) => GetRowFrom(0, 1, transformer);

        public ArrayReader<T> GetFieldNames<T>(CellTransformer<T> transformer) => GetRowFrom(1, 1, transformer);

        public static CurveTableReader From(Range range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            var firstCell = ExcelUtilities.FirstCell(range);
            if (!TableFinder.TryGetMarker(firstCell, out MarkerData marker))
                throw ExceptionHelpers.CreateArgument($"Given range ({range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]}) is not a Table.");

            return range.Cells.Count == 1 ? ReaderFrom(firstCell, marker) : new CurveTableReader(range, marker);
        }

        public static CurveTableReader From(Range range, MarkerData marker)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));
            ExceptionHelpers.ThrowIfNull(marker, nameof(marker));

            return ReaderFrom(ExcelUtilities.FirstCell(range), marker);
        }

        static CurveTableReader ReaderFrom(Range firstCell, MarkerData marker)
        {
            int rows = marker.NumberOfRows + 2;
            int columns = marker.NumberOfColumns + 1;
            var tableRange = marker.QuotesDirection == QuotesDirection.Horizontal
                ? firstCell.Resize[columns, rows]
                : firstCell.Resize[rows, columns];
            return new CurveTableReader(tableRange, marker);
        }
    }
}
