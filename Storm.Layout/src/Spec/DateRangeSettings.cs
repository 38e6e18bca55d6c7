/*
 * Date range settings for a history table as read from and written to JSON. ToDateOptions converts
 * them into the DateOptions that the data layer works with.
 */
using System;
using System.Text.Json.Serialization;
using Ellevo.Data;

namespace Storm.Layout.Spec
{
    public class DateRangeSettings
    {
        /// <summary>
        /// The three enum properties are written and read as member names rather than numbers.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter<HistoryRequestSpecType>))]
        public HistoryRequestSpecType RangeType { get; init; }

        [JsonConverter(typeof(JsonStringEnumConverter<AggregationType>))]
        public AggregationType AggregationType { get; init; }

        [JsonConverter(typeof(JsonStringEnumConverter<DailyLastMode>))]
        public DailyLastMode Mode { get; init; }

        public DateTime? DateFrom { get; init; }
        public DateTime? DateTo { get; init; }

        public int? IntradayCompression { get; init; }
        public bool WeekendsIncluded { get; init; }

        public int? PeriodsBack { get; init; }

        /// <summary>
        /// Copies each setting to its DateOptions counterpart one to one; nullable dates,
        /// compression and period count stay null when unset.
        /// </summary>
        public IDateOptions ToDateOptions()
        {
            return new DateOptions
            {
                SelectedSpecType = RangeType,
                SelectedPeriod = AggregationType,
                DailyLastMode = Mode,
                StartDate = DateFrom,
                EndDate = DateTo,
                IntradayCompression = IntradayCompression,
                DailyRangeIncludeWeekends = WeekendsIncluded,
                NumOfPeriods = PeriodsBack
            };
        }
    }
}
