/*
 * Describes how series are aggregated: a period plus, only for the SeasonalRange period, which
 * seasonal range applies. The constructor enforces that pairing, and equality and hashing compare
 * both parts. AggregationSpecs exposes ready-made instances for each plain period and for three
 * seasonal ranges.
 */
using System;
using QuadeRex;
using Ellevo.Data;

namespace Storm.Layout
{
    public readonly struct AggregationSpec
    {
        public AggregationType Period { get; }
        public SeasonalType? SeasonalRange { get; }

        /// <summary>
        /// For any period other than SeasonalRange the passed range is dropped, so new
        /// AggregationSpec(AggregationType.Daily, SeasonalType.Weekly) ends up equal to
        /// AggregationSpecs.Daily. For SeasonalRange, a null range throws ArgumentException.
        /// </summary>
        public AggregationSpec(AggregationType period, SeasonalType? seasonalRange = null) {
            Period = period;
            if (Period == AggregationType.SeasonalRange) {
                SeasonalRange = seasonalRange
                    ?? throw new ArgumentException("Seasonal range value must be specified for seasonal aggregation period.", nameof(seasonalRange));
            } else {
                SeasonalRange = null;
            }
        }

        public override bool Equals(object obj) {
            return obj is AggregationSpec spec && Equals(spec);
        }

        /// <summary>
        /// Takes the other spec by readonly reference, so the struct is not copied for the
        /// comparison. Two null SeasonalRange values compare equal.
        /// </summary>
        public bool Equals(in AggregationSpec other) {
            return other.Period == Period && other.SeasonalRange == SeasonalRange;
        }

        public static bool operator ==(AggregationSpec x, AggregationSpec y) {
            return x.Period == y.Period && x.SeasonalRange == y.SeasonalRange;
        }

        public static bool operator !=(AggregationSpec x, AggregationSpec y) {
            return x.Period != y.Period || x.SeasonalRange != y.SeasonalRange;
        }

        public override int GetHashCode() {
            // A null seasonal range contributes -1 to the combined hash, so non-seasonal specs
            // differ in hash only through their period.
            return HashCodeUtils.Combine(SeasonalRange?.GetHashCode() ?? -1, Period.GetHashCode());
        }
    }

    public static class AggregationSpecs
    {
        public static AggregationSpec Daily { get; } = new AggregationSpec(AggregationType.Daily);
        public static AggregationSpec Weekly { get; } = new AggregationSpec(AggregationType.Weekly);
        public static AggregationSpec Monthly { get; } = new AggregationSpec(AggregationType.Monthly);
        public static AggregationSpec Quarterly { get; } = new AggregationSpec(AggregationType.Quarterly);
        public static AggregationSpec Yearly { get; } = new AggregationSpec(AggregationType.Yearly);
        public static AggregationSpec Intraday { get; } = new AggregationSpec(AggregationType.Intraday);
        public static AggregationSpec Curve { get; } = new AggregationSpec(AggregationType.Curve);

        /// <summary>
        /// All seasonal presets share the SeasonalRange period and differ only in the range.
        /// </summary>
        public static class Seasonal
        {
            public static AggregationSpec Daily { get; } = new AggregationSpec(AggregationType.SeasonalRange, SeasonalType.Daily);
            public static AggregationSpec Weekly { get; } = new AggregationSpec(AggregationType.SeasonalRange, SeasonalType.Weekly);
            public static AggregationSpec Monthly { get; } = new AggregationSpec(AggregationType.SeasonalRange, SeasonalType.Monthly);
        }
    }
}
