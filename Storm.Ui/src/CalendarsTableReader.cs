/*
 * Sizes a Calendars table from its marker data and wraps it in a reader with one top row. Both
 * From overloads reduce the given range to its first cell. The overload without marker data looks
 * the data up through TableFinder and throws an argument exception when the cell is not a
 * Calendars table. ReaderFrom then computes the rows and columns from the marker data.
 */
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using System;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public sealed class CalendarsTableReader : TableReader
    {
        readonly CalendarMarkerData _calendarData;

        public CalendarsTableReader(Range tableRange, CalendarMarkerData markerData) :
            base(tableRange, true)
        {
            _calendarData = markerData;
        }

        public override int TableTopRowsCount => 1;

        public static CalendarsTableReader From(Range range)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));

            var firstCell = ExcelUtilities.FirstCell(range);

            if (TableFinder.TryGetCalendarInfo(firstCell, out CalendarMarkerData markerData))
                return ReaderFrom(firstCell, markerData);

            throw ExceptionHelpers.CreateArgument(
                $"Given range ({firstCell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]}) is not a Calendars table.");
        }

        public static CalendarsTableReader From(Range range, CalendarMarkerData markerData)
        {
            ExceptionHelpers.ThrowIfNull(range, nameof(range));
            ExceptionHelpers.ThrowIfNull(markerData, nameof(markerData));

            return ReaderFrom(ExcelUtilities.FirstCell(range), markerData);
        }

        static CalendarsTableReader ReaderFrom(Range firstCell, CalendarMarkerData markerData)
        {
            // The table has the marker's rows plus header rows: two when field headers are
            // column-wise, otherwise one. For example, 10 rows laid out column-wise give 12.
            int rows = markerData.NumberOfRows + (markerData.FieldsPlace == FieldsHeaderPlace.ColumnWise ? 2 : 1);
            int resultColumnsPerSymbol = 1;
            // Holiday tables with descriptions and Rollover tables with relative values take a
            // second column per symbol. So 3 symbols give 1 + 2 * 3 = 7 columns, where the leading
            // 1 is the key column.
            if ((markerData.Type == CalendarType.Holiday && markerData.ShowDescriptions) ||
                (markerData.Type == CalendarType.Rollover && markerData.ShowRelative)) resultColumnsPerSymbol++;

            int columns = 1 + resultColumnsPerSymbol * markerData.NumberOfSymbols;
            return new CalendarsTableReader(firstCell.Resize[rows, columns], markerData);
        }

        /// <summary>
        /// Reads row 0 from offset 1, past the key column, as raw Value2 cell values.
        /// </summary>
        public ArrayReader<object> GetCalendarNames() => GetRowFrom(0, 1, CellTransformers.Value2);
    }
}
