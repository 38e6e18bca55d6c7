/*
 * Ties seasonal layouts to a worksheet cell on top of the base seasonal manager. It supplies the
 * reference mapper, styles date columns using the current date options, and turns a precision into
 * a format by taking its display name.
 */
using QuadeRex.Reflection;
using Ellevo.Data;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;

namespace Storm.Ui
{
    public class SeasonalLayoutManager : SeasonalLayoutManagerBase
    {
        private readonly Range _cell;
        public SeasonalLayoutManager(IHistoryOptions historyOptions, Range cell)
            : base(historyOptions)
        {
            _cell = cell;
        }

        protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();

        /// <summary>
        /// The whole format is replaced before NumberFormat is set; in the other order, the date
        /// style would overwrite the date-option number format.
        /// </summary>
        protected override void FormatDates(Column dates, Point position, Point dataCell)
        {
            dates.Format = Formats.Dates;
            dates.Format.NumberFormat = CommonDateOptionsProvider.DateFormat(DateOptions);
        }

        protected override string GetFormatFromPrecision(SymbolPrecision precision)
            => precision.ToDisplayName();
    }
}
