using System;
using System.Linq;
using System.Text;
using Ellevo.Data;
using QuadeRex;

namespace Storm.Layout
{
	/// <summary>
	/// Encapsulates the layout arrangement of the data downloaded.
	/// </summary>
	public class ForwardCurveInsertSettings
	{
		/// <summary>
		/// The date format (as shown in the Excel interface).
		/// </summary>
		public const string DefaultCurveDateFormat = "dd/mm/yyyy";

        /// <summary>
        /// Gets a descriptor describing the symbol inserted.
        /// </summary>
        public string? Description { get; init; }

        /// <summary>
        /// Specifies a chart name for the generated chart item.
        /// </summary>
        public string? ChartName { get; init; }

        /// <summary>
        /// Specifies a chart title for the generated chart item.
        /// </summary>
        /// <remarks>
        /// If this specified, then this will be used for the chart instead of asking Excel to do it. This is useful because Excel creates a awful mess when it tries to determine its own chart name based on what's on the sheet.
        /// </remarks>
        public string? ChartTitle { get; init; }

		/// <summary>
		/// Specifies how empty values are treated.
		/// </summary>
		public ChartEmptyValuesHandlingStrategy EmptyValuesHandlingStrategy { get; init; }

		/// <summary>
		/// When true, Curve dates will be output as a row above the values instead of a column to the left.
		/// </summary>
		public bool CurveDatesInSeparateRow { get; init; }

		/// <summary>
		/// The format string recognized by the Excel dateStr calls.
		/// </summary>
		public string? CurveDateFormat { get; init; }

		/// <summary>
		/// The formats string in local environment.
		/// </summary>
		public string? CurveDateFormatLocal { get; init; }

		/// <summary>
		/// One of the Curve Date presets.
		/// </summary>
		public CurveDateFormatType DateFormatType { get; init; }

		/// <summary>
		/// If set, the a header of the curve dates will be displayed above the first row of data.
		/// </summary>
		public bool DisplayDates { get; init; }

		/// <summary>
		/// If true, the last settle for the column will be displayed, even when that is earlier than the column chosen date.
		/// </summary>
		public bool AlwaysShowLastSettle { get; init; }

		/// <summary>
		/// When not inserting a time series, consecutive days are calculated. 
		/// BUT if this is set, then a check is performed to prevent a Saturday or Sunday curve being output. THis means that a Friday curve will be used instead if a requested date calls for a weekend.
		/// </summary>
		/// <remarks>
		/// This will be ignored if inserting a time series.
		/// </remarks>
		public bool SkipWeekends { get; init; }

        /// <summary>
        /// Determines the behavior when data is static (not changing as priced)
        /// </summary>
        public StaticDataBehavior StaticBehavior { get; init; }

        /// <summary>
        /// Adds a "(C)" or "(T)" (Curve or Settle) post-fix the contract if it was aged.
        /// </summary>
        /// <remarks>
        /// This is deprecated.
        /// </remarks>
        public bool MarkStatic { get; init; }

        /// <summary>
        /// Indicates the order that the time-series displays.
        /// </summary>
        public TimeSeriesOrder TimeSeriesOrder { get; init; }

        /// <summary>
        /// Gets a timestamp indicating the time of the last data refresh.
        /// </summary>
        public DateTime? RefreshStamp { get; init; }

        /// <summary>
        /// Indicates the way in which blank spaces are inserted.
        /// </summary>
        public BlanksStrategy BlanksStrategy { get; init; }

		/// <summary>
		/// Generates a string containing detailed information about this instance.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(nameof(Description)).Append(" = ").AppendLine(Description);
			sb.Append(nameof(ChartName)).Append(" = ").AppendLine(ChartName);
			sb.Append(nameof(ChartTitle)).Append(" = ").AppendLine(ChartTitle);
			sb.Append(nameof(EmptyValuesHandlingStrategy)).Append(" = ").AppendLine(EmptyValuesHandlingStrategy.ToString());
			sb.Append(nameof(CurveDatesInSeparateRow)).Append(" = ").AppendLine(CurveDatesInSeparateRow.ToString());
            sb.Append(nameof(CurveDateFormat)).Append(" = ").AppendLine(CurveDateFormat);
            sb.Append(nameof(DisplayDates)).Append(" = ").AppendLine(DisplayDates.ToString());
			sb.Append(nameof(AlwaysShowLastSettle)).Append(" = ").AppendLine(AlwaysShowLastSettle.ToString());
			sb.Append(nameof(SkipWeekends)).Append(" = ").AppendLine(SkipWeekends.ToString());
			sb.Append(nameof(StaticBehavior)).Append(" = ").AppendLine(StaticBehavior.ToString());
			sb.Append(nameof(MarkStatic)).Append(" = ").AppendLine(MarkStatic.ToString());
			sb.Append(nameof(TimeSeriesOrder)).Append(" = ").AppendLine(TimeSeriesOrder.ToString());
			sb.Append(nameof(BlanksStrategy)).Append(" = ").AppendLine(BlanksStrategy.ToString());
			return sb.ToString();
		}
	}
}
