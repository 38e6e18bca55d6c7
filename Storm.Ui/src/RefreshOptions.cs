using System;

namespace Storm.Ui
{
    /// <summary>
    /// How one table is refreshed: why, for which symbol or date only, and the group that collects its report.
    /// </summary>
    public sealed class RefreshOptions
    {
        public RefreshOptions(RefreshType refreshType)
        {
            RefreshType = refreshType;
        }

        public RefreshType RefreshType { get; }

        /// <summary>
        /// The refreshes of one user request, reported together (null when refreshed on its own).
        /// </summary>
        public RefreshGroup Group { get; set; }

        /// <summary>
        /// The symbol that has new data; null for all symbols of the table.
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// The date whose data changed; null for all dates.
        /// </summary>
        public DateTime? Date { get; set; }

        /// <summary>
        /// The table's start or end date is read from a cell whose value has changed.
        /// </summary>
        public bool DynamicDateChanged { get; set; }
    }
}
