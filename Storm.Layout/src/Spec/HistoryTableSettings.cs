/*
 * Stores the options that shape a history table: row ordering, blank handling, which summary
 * statistics to add, header contents, time zone display and number precision. Enum properties are
 * written to JSON as names through the string enum converter, and Precision uses its own
 * converter. Equality compares every option by value and accepts any IPreferences implementation.
 * The == operator goes through Equals(object), so comparing two instances, or an instance with
 * null, follows the same rules. ShowDates and both header flags start as true, and the other
 * auto-properties start at their type's default, so Precision starts as SymbolPrecision.Ones.
 */
using System;
using System.Collections.Generic;
using Ellevo.Data;
using System.Text.Json.Serialization;
using Storm.Layout.Spec.Json;

namespace Storm.Layout.Spec {
	/// <summary>Defines information about a settings that apply to history tables.</summary>
	public class HistoryTableSettings : IPreferences, MutualPreferences, IEquatable<IPreferences> {
		/// <summary>Specifies what time-series order should be used for a given time-series.</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<TimeSeriesOrder>))]
		public TimeSeriesOrder Order { get; set; }

		/// <summary>Specifies how blanks should be handled when aggregating data.</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<BlanksStrategy>))]
		public BlanksStrategy BlanksStrategy { get; set; }

		/// <summary>Gets or sets a value indicating whether to include the average in the calculation.</summary>
		public bool IncludeAverage { get; set; }
		/// <summary>Gets or sets a value indicating whether to include the standard deviation in the calculation.</summary>
		public bool IncludeStandardDeviation { get; set; }
		/// <summary>Gets or sets a value indicating whether to include the minimum in the calculation.</summary>
		public bool IncludeMinimum { get; set; }
		/// <summary>Gets or sets a value indicating whether to include the maximum in the calculation.</summary>
		public bool IncludeMaximum { get; set; }
		/// <summary>Gets or sets a value indicating whether unit and currency are always visible in header.</summary>
		public bool UnitCurrencyAlwaysVisible { get; set; }

		/// <summary>Gets or sets the behavior of static data (time-series with constant over time and between symbols).</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<StaticDataBehavior>))]
		public StaticDataBehavior StaticData { get; set; }

		/// <summary>Gets or sets a value indicating whether to mark static data in StaticCellForeColor.</summary>
		public bool MarkStaticData { get; set; }

		/// <summary>Gets or sets a value indicating whether to skip weekends when aggregating data.</summary>
		public bool SkipWeekendsWhenAggregating { get; set; }

		/// <summary>Specifies how high and low values are aggregated.</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<HighLowAggregationMethod>))]
		public HighLowAggregationMethod HighLowAggregationMethod { get; set; }
		/// <summary>Specifies how close values are aggregated.</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<CloseAggregationMethod>))]
		public CloseAggregationMethod CloseAggregationMethod { get; set; }
		/// <summary>Gets or sets a value indicating whether settle time is changed to closing time.</summary>
		public bool SettleForClose { get; set; }

		/// <summary>Gets or sets a value indicating whether to activate the "first time dialog."</summary>
		public bool FirstTime {
			// Reading always yields true, whatever was assigned before, so this instance
			// contributes true to Equals and to the hash code, and serializing it writes true. Two
			// HistoryTableSettings instances therefore always agree on this option; it can only
			// change the result of Equals against another IPreferences implementation that reports
			// false.
			get => true;
			// Assignments, including those the JSON deserializer makes, are discarded, so a stored
			// value of false is read back as true.
			set { }
		}

		/// <summary>Gets or sets a value indicating whether to display dates.</summary>
		public bool ShowDates { get; set; } = true;
		/// <summary>Gets or sets a value indicating whether to display the symbol name once it has been
		/// resolved.</summary>
		public bool ShowSymbolNameInHeader { get; set; } = true;
		/// <summary>Gets or sets a value indicating whether to display descriptions in header.</summary>
		public bool ShowDescriptionsInHeader { get; set; } = true;

		/// <summary>Gets or sets the quote directions.</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<QuotesDirection>))]
		public QuotesDirection QuotesDirection { get; set; }

		/// <summary>Gets or sets a value indicating whether columns should be hidden or merged if identical
		/// across the table.</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<ColumnDisplay>))]
		public ColumnDisplay ColumnDisplay { get; set; }

		/// <summary>Gets or sets a value indicating whether to include the timezone in the display and export.</summary>
		[JsonConverter(typeof(JsonStringEnumConverter<TimeZoneDisplay>))]
		public TimeZoneDisplay TimeZoneDisplay { get; set; }

		/// <summary>Gets or sets a value indicating whether existing formatting should be kept when new column are injected.</summary>
		public bool KeepExistingFormatting { get; set; }

		/// <summary>Gets or sets a value indicating whether to add an empty line below the table header.</summary>
		public bool ShowEmptyLineBelowHeader { get; set; }

		/// <summary>Gets or sets the precision for displayed numbers.</summary>
		[JsonConverter(typeof(PrecisionConverter))]
		public SymbolPrecision Precision { get; set; }

		/// <summary>Determines hypothetical equality with another object.</summary>
		/// <param name="obj">The object to compare.</param>
		/// <returns><see langword="true" /> if the contents of <paramref name="obj" /> is of type
		/// <see cref="IPreferences" /> and is equal to this one; <see langword="false" /> otherwise.</returns>
		public override bool Equals(object obj) => obj is IPreferences settings && this.Equals(settings);

		/// <summary>Determines hypothetical equality with another set of preferences.</summary>
		/// <param name="settings">The object to compare.</param>
		/// <returns><see langword="true" /> if <paramref name="settings" /> is equal to this one;
		/// <see langword="false" /> otherwise.</returns>
		public bool Equals(IPreferences settings) => (
			this.Order == settings.Order
			&& this.BlanksStrategy == settings.BlanksStrategy
			&& this.IncludeAverage == settings.IncludeAverage
			&& this.IncludeStandardDeviation == settings.IncludeStandardDeviation
			&& this.IncludeMinimum == settings.IncludeMinimum
			&& this.IncludeMaximum == settings.IncludeMaximum
			&& this.UnitCurrencyAlwaysVisible == settings.UnitCurrencyAlwaysVisible
			&& this.ShowDates == settings.ShowDates
			&& this.ShowSymbolNameInHeader == settings.ShowSymbolNameInHeader
			&& this.ShowDescriptionsInHeader == settings.ShowDescriptionsInHeader
			&& this.StaticData == settings.StaticData
			&& this.MarkStaticData == settings.MarkStaticData
			&& this.SkipWeekendsWhenAggregating == settings.SkipWeekendsWhenAggregating
			&& this.HighLowAggregationMethod == settings.HighLowAggregationMethod
			&& this.CloseAggregationMethod == settings.CloseAggregationMethod
			&& this.SettleForClose == settings.SettleForClose
			&& this.FirstTime == settings.FirstTime
			&& this.QuotesDirection == settings.QuotesDirection
			&& this.ColumnDisplay == settings.ColumnDisplay
			&& this.TimeZoneDisplay == settings.TimeZoneDisplay
			&& this.KeepExistingFormatting == settings.KeepExistingFormatting
			&& this.ShowEmptyLineBelowHeader == settings.ShowEmptyLineBelowHeader
			&& this.Precision == settings.Precision
		);

		/// <summary>Generates a hash code for this set of preferences.</summary>
		/// <returns>The hash code for the set of preferences.</returns>
		public override int GetHashCode() => QuadeRex.HashCodeUtils.Combine(
			Order, BlanksStrategy, IncludeAverage, IncludeStandardDeviation, IncludeMinimum,
			IncludeMaximum, UnitCurrencyAlwaysVisible, UnitCurrencyAlwaysVisible, ShowDates,
			ShowSymbolNameInHeader, ShowDescriptionsInHeader, StaticData, MarkStaticData, SkipWeekendsWhenAggregating,
			SettleForClose, FirstTime, QuotesDirection, ColumnDisplay, TimeZoneDisplay, KeepExistingFormatting,
			ShowEmptyLineBelowHeader, Precision);

		#region operator ==/!=

		/// <summary>Determines equality to another object.</summary>
		/// <param name="left">The first instance to compare.</param>
		/// <param name="right">The second instance to compare.</param>
		/// <returns><see langword="true" /> if the contents of <paramref name="left" /> and
		/// <paramref name="right" /> are equal; <see langword="false" /> otherwise.</returns>
		public static bool operator ==(HistoryTableSettings left, HistoryTableSettings right) {
			// The default comparer deals with null before calling any member: two null references
			// give true, and one null gives false. Otherwise it calls the Equals(object) override,
			// which passes on to Equals(IPreferences). For example, if IncludeAverage is true on
			// one instance and false on the other, the result is false whatever the other options
			// hold. The != operator negates this result, so it follows the same null rules.
			return EqualityComparer<HistoryTableSettings>.Default.Equals(left, right);
		}

		/// <summary>Determines inequality to another object.</summary>
		/// <param name="left">The first instance to compare.</param>
		/// <param name="right">The second instance to compare.</param>
		/// <returns><see langword="false" /> if the contents of <paramref name="left" /> and
		/// <paramref name="right" /> are equal; <see langword="true" /> otherwise.</returns>
		public static bool operator !=(HistoryTableSettings left, HistoryTableSettings right) => !(left == right);
		#endregion operator ==/!=
	}
}
