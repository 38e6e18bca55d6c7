/*
 * Abstract base for history quote preferences: layout direction, statistics rows, header content,
 * precision, static data and aggregation settings. Subclasses supply storage for nearly every
 * setting; only the two aggregation methods are virtual with Daily as their initial value.
 * Equality is by value against any IPreferences implementation, not just this class. The hash
 * combines a subset of the compared settings, so two equal instances get equal hashes.
 * TimeZoneDisplay and SettleForClose take no part in either.
 */
using System;
using Ellevo.Data;

namespace Storm.Layout {
    public abstract class HistoryPreferences : IPreferences, MutualPreferences, IEquatable<IPreferences> {

        [Saveable(SaveType.Shallow, QuotesDirection.SymbolsInRows)]
        public abstract QuotesDirection QuotesDirection { get; set; }

        [Saveable(SaveType.Shallow, ColumnDisplay.Bold)]
        public abstract ColumnDisplay ColumnDisplay { get; set; }

        [Saveable(SaveType.Shallow, TimeSeriesOrder.OlderToNewer)]
        public abstract TimeSeriesOrder Order { get; set; }

        [Saveable(SaveType.Shallow, BlanksStrategy.LeaveBlanks)]
        public abstract BlanksStrategy BlanksStrategy { get; set; }

        [Saveable(SaveType.Shallow, true)]
        public abstract bool IncludeAverage { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool IncludeStandardDeviation { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool IncludeMinimum { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool IncludeMaximum { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool UnitCurrencyAlwaysVisible { get; set; }

        [Saveable(SaveType.Shallow, true)]
        public abstract bool ShowDates { get; set; }

        [Saveable(SaveType.Shallow, true)]
        public abstract bool ShowSymbolNameInHeader { get; set; }

        [Saveable(SaveType.Shallow, true)]
        public abstract bool ShowDescriptionsInHeader { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool ShowEmptyLineBelowHeader { get; set; }

        [Saveable(SaveType.Shallow, SymbolPrecision.Precise)]
        public abstract SymbolPrecision Precision { get; set; }

        [Saveable(SaveType.Shallow, StaticDataBehavior.None)]
        public abstract StaticDataBehavior StaticData { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool MarkStaticData { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool SkipWeekendsWhenAggregating { get; set; }

        [Saveable(SaveType.Shallow, false)]
        public abstract bool KeepExistingFormatting { get; set; }

        /// <summary>
        /// The initializer sets Daily, the same value given to the Saveable attribute; unlike the
        /// abstract members, subclasses may keep this storage or override it.
        /// </summary>
        [Saveable(SaveType.Shallow, HighLowAggregationMethod.Daily)]
        public virtual HighLowAggregationMethod HighLowAggregationMethod { get; set; } = HighLowAggregationMethod.Daily;

        [Saveable(SaveType.Shallow, CloseAggregationMethod.Daily)]
        public virtual CloseAggregationMethod CloseAggregationMethod { get; set; } = CloseAggregationMethod.Daily;

        [Saveable(SaveType.Shallow, TimeZoneDisplay.UTC)]
        public abstract TimeZoneDisplay TimeZoneDisplay { get; set; }

        /// <summary>
        /// No Saveable attribute, and neither Equals nor GetHashCode reads it, so two preferences
        /// that differ only here count as equal.
        /// </summary>
        public abstract bool SettleForClose { get; set; }

        /// <summary>
        /// Also not marked Saveable, yet it is compared in Equals and mixed into the hash.
        /// </summary>
        public abstract bool FirstTime { get; set; }

        /// <summary>
        /// Any IPreferences goes to the typed overload, so an implementation other than
        /// HistoryPreferences can compare equal. Other objects fall back to reference equality, and
        /// null is not an IPreferences, so it yields false.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is IPreferences ? this.Equals((IPreferences)obj) : base.Equals(obj);
        }

        /// <summary>
        /// Compares 21 settings with short-circuit &amp;&amp;, stopping at the first mismatch. A
        /// setting added here may be left out of the hash, but one added to the hash must also be
        /// compared here.
        /// </summary>
        public bool Equals(IPreferences other) {
            return other != null
                && this.QuotesDirection == other.QuotesDirection
                && this.ColumnDisplay == other.ColumnDisplay
                && this.Order == other.Order
                && this.BlanksStrategy == other.BlanksStrategy
                && this.IncludeAverage == other.IncludeAverage
                && this.IncludeStandardDeviation == other.IncludeStandardDeviation
                && this.IncludeMinimum == other.IncludeMinimum
                && this.IncludeMaximum == other.IncludeMaximum
                && this.UnitCurrencyAlwaysVisible == other.UnitCurrencyAlwaysVisible
                && this.ShowDates == other.ShowDates
                && this.ShowSymbolNameInHeader == other.ShowSymbolNameInHeader
                && this.ShowDescriptionsInHeader == other.ShowDescriptionsInHeader
                && this.ShowEmptyLineBelowHeader == other.ShowEmptyLineBelowHeader
                && this.Precision == other.Precision
                && this.StaticData == other.StaticData
                && this.MarkStaticData == other.MarkStaticData
                && this.SkipWeekendsWhenAggregating == other.SkipWeekendsWhenAggregating
                && this.KeepExistingFormatting == other.KeepExistingFormatting
                && this.HighLowAggregationMethod == other.HighLowAggregationMethod
                && this.CloseAggregationMethod == other.CloseAggregationMethod
                && this.FirstTime == other.FirstTime;
        }

        /// <summary>
        /// XORs 20 of the 21 compared settings, leaving out CloseAggregationMethod, which still
        /// keeps equal objects on equal hashes. With XOR, equal contributions cancel: true hashes
        /// to 1, so IncludeAverage and ShowDates both true give the same result as both false.
        /// Equals still tells those two cases apart.
        /// </summary>
        public override int GetHashCode() {
            return this.QuotesDirection.GetHashCode()
                ^ this.ColumnDisplay.GetHashCode()
                ^ this.Order.GetHashCode()
                ^ this.BlanksStrategy.GetHashCode()
                ^ this.IncludeAverage.GetHashCode()
                ^ this.IncludeStandardDeviation.GetHashCode()
                ^ this.IncludeMinimum.GetHashCode()
                ^ this.IncludeMaximum.GetHashCode()
                ^ this.UnitCurrencyAlwaysVisible.GetHashCode()
                ^ this.ShowDates.GetHashCode()
                ^ this.ShowSymbolNameInHeader.GetHashCode()
                ^ this.ShowDescriptionsInHeader.GetHashCode()
                ^ this.ShowEmptyLineBelowHeader.GetHashCode()
                ^ this.Precision.GetHashCode()
                ^ this.StaticData.GetHashCode()
                ^ this.MarkStaticData.GetHashCode()
                ^ this.SkipWeekendsWhenAggregating.GetHashCode()
                ^ this.KeepExistingFormatting.GetHashCode()
                ^ this.HighLowAggregationMethod.GetHashCode()
                ^ this.FirstTime.GetHashCode();
        }
    }
}
