/*
 * Adapts the intraday layout base class to an Excel worksheet by answering its overrides: which
 * reference mapper to use, how to format the date column, and which number format each field gets.
 * Field value types arrive through the constructor. The anchor cell is used only to reach its
 * worksheet when reading an existing date format.
 */
using System;
using Storm.DataSource;
using Storm.Layout;
using Excel = Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    public class IntradayLayoutManager : IntradayLayoutManagerBase
    {
        private readonly Excel.Range _cell;
        private readonly FieldValueTypes _fieldValueTypes;
        private readonly WithValue _refreshTimestamp;

        public IntradayLayoutManager(
            IHistoryOptions historyOptions,
            FieldValueTypes fieldValueTypes,
            Excel.Range cell,
            DateTime? refreshTimestamp = null)
            : base(historyOptions, null, refreshTimestamp)
        {
            _cell = cell;
            // A null argument falls back to FieldValueTypes.Empty, so GetFormatForIntraday can
            // call TryGetFieldValueType without checking for null.
            _fieldValueTypes = fieldValueTypes ?? FieldValueTypes.Empty;
        }

        protected override ReferenceMapper CreateMapper()
        {
            return new StormReferenceMapper();
        }

        protected override void FormatDates(Column dates, Point position, Point dataCell)
        {
            // Excel Cells indexes are 1-based while Point coordinates are 0-based, hence the +1.
            // When quotes run downward the data cell is used as it is; otherwise it is first
            // transposed against position.
            Excel.Range firstDataRange = _cell.Parent.Cells[dataCell.X + 1, dataCell.Y + 1];
            if (Preferences.QuotesDirection != QuotesDirection.Down)
            {
                firstDataRange = _cell.Parent.Cells[dataCell.Transpose(position).X + 1, dataCell.Transpose(position).Y + 1];
            }

            // The sheet's existing number format is reused only if the user keeps formatting, this
            // is not the first insertion and the period is not intraday. Otherwise the format
            // comes from the date options.
            if (Preferences.KeepExistingFormatting && !Preferences.FirstTime && DateOptions.SelectedPeriod != Ellevo.Data.AggregationType.Intraday)
            {
                dates.Format = Formats.Dates;
                dates.Format.NumberFormat = firstDataRange.NumberFormat;
            }
            else
            {
                dates.Format = Formats.Dates;
                dates.Format.NumberFormat = CommonDateOptionsProvider.DateFormat(DateOptions);
            }
        }

        protected override string GetFormatFromPrecision(Ellevo.Data.SymbolPrecision precision)
        {
            return CultureSpecificFormatting.GetFormatFromPrecision(precision);
        }

        protected override int GetIntradayNumberOfPeriods()
        {
            return Storm.Layout.DateOptionsExtensions.GetNumberOfPeriods(DateOptions);
        }

        protected override string GetFormatForIntraday(string fieldName, string symbol, Ellevo.Data.SymbolPrecision selectedSymbolPrecision)
        {
            Ellevo.Data.FieldValueType fieldValueType;
            if (_fieldValueTypes.TryGetFieldValueType(symbol, fieldName, out fieldValueType))
            {
                return CultureSpecificFormatting.GetFormatFromFieldValueType(fieldValueType, selectedSymbolPrecision);
            }

            // This Excel format is the fallback when no value type is known for this symbol and
            // field pair.
            return "General";
        }
    }
}
