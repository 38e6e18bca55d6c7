/*
 * Fills in the range-specific formatting and field lookups for the intraday and seasonal history
 * layout by overriding members of the base layout manager. The constructor stores the anchor cell,
 * whose parent grid is used to find where date values are written.
 */
using System;
using Ellevo.Data;
using QuadeRex;
using Storm.Layout;

namespace Storm.Ui
{
    public class IntradayAndSeasonalLayoutManager : AbstractIntradayAndSeasonalLayoutManager
    {
        private readonly Range _cell;

        public IntradayAndSeasonalLayoutManager(Storm.Layout.IHistoryOptions historyOptions, Range cell) : base(historyOptions)
        {
            _cell = cell;
            _mapper = new StormReferenceMapper();
        }

        protected override void FormatDates(Column dates, Point position, Point dataCell)
        {
            // The +1 on both coordinates moves the zero-based dataCell into a one-based Cells
            // index, so (0,0) maps to Cells[1,1].
            Range dataWritingStart = _cell.Parent.Cells[dataCell.X + 1, dataCell.Y + 1];
            if (_preferences.QuotesDirection != QuotesDirection.None)
            {
                // When quotes run in a direction, the data cell is transposed against position, so
                // the format is read from where the dates actually land.
                dataWritingStart = _cell.Parent.Cells[dataCell.Transpose(position).X + 1, dataCell.Transpose(position).Y + 1];
            }
            // The cell's existing number format is reused only on a repeat write with
            // KeepExistingFormatting set; seasonal requests always get the generated date format.
            if (_preferences.KeepExistingFormatting && !_preferences.FirstTime &&
                _dateOptions.SelectedPeriod != HistoryRequestPeriod.Seasonal)
            {
                dates.Format = _formats.Dates;
                dates.Format.NumberFormat = dataWritingStart.NumberFormat;

            }
            else
            {
                dates.Format = _formats.Dates;
                dates.Format.NumberFormat = CommonDateOptionsProvider.DateFormat(_dateOptions);
            }
        }

        protected override string GetFormatFromPrecision(SymbolPrecision precision)
        {
            return precision.ToDisplayName();
        }

        protected override string GetFormatForIntraday(string selectedField, SymbolPrecision selectedSymbolPrecision)
        {
            // String-typed fields get the format "0", whatever the symbol precision.
            return HistoryFields.GetFieldByName(selectedField).DataType == FieldDataType.String
                ? "0"
                : selectedSymbolPrecision.ToDisplayName();
        }

        protected override int GetIntradayNumberOfPeriods()
        {
            return _dateOptions.GetNumberOfPeriods();
        }

        protected override Field GetIntradayField(string field)
        {
            return HistoryFields.GetFieldByName(field);
        }
    }

}
