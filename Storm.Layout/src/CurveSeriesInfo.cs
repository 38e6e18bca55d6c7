using QuadeRex;
using Ellevo.Data;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Storm.Layout
{
	/// <summary>
	/// Encapsulate the secondary information about returned data pertaining to the read-only state of the curve definition and how to display the bottom half of the result in General.
	/// </summary>
	public class CurveSeriesInfo
	{
        /// <summary>
        /// Backing field to store ticks in.
        /// </summary>
        private long _lastUpdateTimeTicks;

        /// <summary>
        /// Backing field to store the datetime time in.
        /// </summary>
        /// <remarks>
        /// This shouldn't be serialized, because the LastUpdateTimeTicks remains the canonical source of truth.
        /// This is kept to avoid having to call new DateTime() repeated with the ticks.
        /// </remarks>
        private DateTime _lastUpdateTime;

        /// <summary>
        /// Overrides the frequency type to be used in the time series results. This is ignored if an aggregation type is given in the request, and the request is for a single symbol.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public VeldeliaSymbolFrequencyType? FrequencyType { get; set; }

        /// <summary>
        /// Overrides the compressation type to be used in the time series results. This is ignored if an aggregation type is given in the request, and the request is for a single symbol.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public int Compression { get; set; }

        /// <summary>
        /// Indicates what day a week starts for weekly time series.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public VeldeliaWeeklyFrequencyDay? WeekStart { get; set; }

        /// <summary>
        /// Indicates the number of results gathered in a time series fetch. This value is a total number of changing value counts. The actual amount of date fields gathered may be larger due to non-changing values being gathered too.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public int NumberOfResults { get; set; }

        /// <summary>
        /// Gets the number of dates gathered for this symbol.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public int NumberOfDates { get; set; }

        /// <summary>
        /// Gets or sets the source address for the start of the range.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public string? DateFromCell { get; set; }

        /// <summary>
        /// Gets or sets the source address for the end of the range.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public string? DateToCell { get; set; }

        /// <summary>
        /// Gets or sets the start range when a Time Series row.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public DateTime? DateFrom { get; set; }

        /// <summary>
        /// Gets or sets the end range when a Time Series row.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public DateTime? DateTo { get; set; }

        /// <summary>
        /// Indicates if a chart should be auto generated along with this symbol.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public bool ShowChart { get; set; }

        /// <summary>
        /// Determines the name of the chart around the symbol.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public string? ChartName { get; set; }

		/// <summary>
		/// Determines vhow empty values should be treated.
		/// </summary>
		[Saveable(SaveType.Shallow)]
		public ChartEmptyValuesHandlingStrategy ChartEmptyValuesHandlingStrategy { get; set; }

        /// <summary>
        /// Determines whether or not static data is displayed.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public StaticDataBehavior StaticData { get; set; }

        /// <summary>
        /// Determines whether or not static data is marked.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public bool MarkStaticData { get; set; }

        /// <summary>
        /// Contains the preferences column info.
        /// </summary>
        [Saveable(SaveType.Deep)]
        public ICurveSeriesPreferences? Preferences { get; set; }

        /// <summary>
        /// Determines whether this instance represents an intraday curve series.
        /// </summary>
        [Saveable(SaveType.Shallow)]
        public bool IsIntraday { get; set; }

        /// <summary>
        /// Gets or sets the last time an update was performed that affects this curve series in the Excel table.
        /// </summary>
        /// <value>
        /// The moment that the last update was performed. The <see cref="DateTime.Kind" /> must be <see cref="DateTimeKind.Utc"/>.
        /// </value>
        /// <remarks>
        /// Special care needs to be taken with this because this class gets serialized from the Excel sheet and can be stored on the sheet's attribute table. However, DateTime is not serializable by ASDK as the Excel ASDK can only support builtin types. This is further complicated by the fact that this only supports the native 4 serialization/deserialization methods.
        /// </remarks>
        [Saveable(SaveType.Skip)]
        public DateTime LastUpdateTime 
        { 
            get { return _lastUpdateTime; }
            set { 
                _lastUpdateTime = value;
                _lastUpdateTimeTicks = value.Ticks;
            }
        }

        /// <summary>
        /// Gets or sets the ticks used for serializing <see cref="LastUpdateTime"/>.
        /// </summary>
        /// <remarks>
        /// The serializaton system used by Excel for the filed attributes does not support <see cref="DateTime"/>.
        /// It is used only as a value holder. This is exposed because serializing a public private/property generates an error.
        /// </remarks>
        [Saveable(SaveType.Shallow)]
        public long LastUpdateTimeTicks
        {
            get { return _lastUpdateTimeTicks; }
            set
            {
                _lastUpdateTimeTicks = value;
                _lastUpdateTime = new DateTime(value, DateTimeKind.Utc);
            }
        }
	}
}
