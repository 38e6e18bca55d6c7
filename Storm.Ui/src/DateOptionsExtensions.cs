using System;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The dates of a date range given by cells (the range mode of the date options): each cell's date as the active
    /// sheet reads it.
    /// </summary>
    public static class DateOptionsExtensions
    {
        /// <summary>
        /// The date in the start cell; Success is false when the cell can't be read as a date.
        /// </summary>
        public static (DateTime? Date, bool Success) GetDynamicStartDate(this IDateOptions dateOptions)
            => GetDate(dateOptions.StartDateRange);

        /// <summary>
        /// The date in the end cell; no end cell gives no date (the range runs to the last bar).
        /// </summary>
        public static (DateTime? Date, bool Success) GetDynamicEndDate(this IDateOptions dateOptions)
            => GetDate(dateOptions.EndDateRange);

        /// <summary>
        /// A copy of the options with the dates of a cell range read from its cells, and the end date passed through
        /// <paramref name="adjustEndDate"/> where one is given; Success is false when a cell can't be read.
        /// </summary>
        public static (IDateOptions DateOptions, bool Success) ResolveDynamicRanges(this IDateOptions dateOptions, Func<DateTime, DateTime> adjustEndDate = null)
        {
            var resolved = new DateOptions(dateOptions);
            var success = true;

            if (dateOptions.SelectedSpecType == HistoryRequestSpecType.ExtendedRange)
            {
                var (start, startRead) = dateOptions.GetDynamicStartDate();
                var (end, endRead) = dateOptions.GetDynamicEndDate();

                resolved.StartDate = start;
                resolved.EndDate = end;
                success = startRead && endRead;
            }

            if (adjustEndDate != null && resolved.EndDate is { } endDate)
            {
                resolved.EndDate = adjustEndDate(endDate);
            }

            return (resolved, success);
        }

        private static (DateTime? Date, bool Success) GetDate(string cellReference)
            => string.IsNullOrEmpty(cellReference) ? (null, true) : cellReference.GetDateFromRange();
    }
}
