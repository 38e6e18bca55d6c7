/*
 * Holds history preferences as plain overridable auto-properties. The parameterless constructor
 * fills properties from their Saveable attribute defaults by reflection. The other constructor
 * copies each setting from another preferences instance, one assignment per property, and applies
 * no attribute defaults itself.
 */
using System;
using System.Reflection;
using Ellevo.Data;
namespace Storm.Layout
{

	/// <summary>
	/// An <see cref="IPreferences"/> implementation provided for the sake of convenience.
	/// </summary>
	public class SimpleHistoryPreferences : HistoryPreferences
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleHistoryPreferences"/> class.
		/// </summary>
		public SimpleHistoryPreferences()
		{
	
			// Uses the runtime type, so public instance properties of a subclass are included too.
			// Attribute.GetCustomAttribute also searches the overridden base property, so
			// attributes declared on HistoryPreferences count here.
			foreach (var prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				var attr = Attribute.GetCustomAttribute(prop, typeof(SaveableAttribute)) as SaveableAttribute;
				// Properties with no attribute, or with an attribute that has no default, keep
				// their type's default value.
				if (attr != null && attr.HasDefaultValue)
				{
					// The attribute's default must be assignable to the property's type, or
					// SetValue throws.
					prop.SetValue(this, attr.DefaultValue, null);
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleHistoryPreferences"/> class using the provided preferences instance.
		/// </summary>
		/// <param name="other">Preferences to copy the values from.</param>
		public SimpleHistoryPreferences(IPreferences other)
		{
			// FirstTime is not among the copied settings, so it keeps its default of false.
			QuotesDirection = other.QuotesDirection;
			ColumnDisplay = other.ColumnDisplay;
			Order = other.Order;
			BlanksStrategy = other.BlanksStrategy;
			IncludeAverage = other.IncludeAverage;
			IncludeStandardDeviation = other.IncludeStandardDeviation;
			IncludeMinimum = other.IncludeMinimum;
			IncludeMaximum = other.IncludeMaximum;
			MarkStaticData = other.MarkStaticData;
			UnitCurrencyAlwaysVisible = other.UnitCurrencyAlwaysVisible;
			ShowDates = other.ShowDates;
			ShowSymbolNameInHeader = other.ShowSymbolNameInHeader;
			ShowDescriptionsInHeader = other.ShowDescriptionsInHeader;
			ShowEmptyLineBelowHeader = other.ShowEmptyLineBelowHeader;
			Precision = other.Precision;
			StaticData = other.StaticData;
			SkipWeekendsWhenAggregating = other.SkipWeekendsWhenAggregating;
			KeepExistingFormatting = other.KeepExistingFormatting;
			HighLowAggregationMethod = other.HighLowAggregationMethod;
			TimeZoneDisplay = other.TimeZoneDisplay;
			CloseAggregationMethod = other.CloseAggregationMethod;
			HighLowAggregationMethod = other.HighLowAggregationMethod;
			SettleForClose = other.SettleForClose;
		}

		#region Overrides of HistoryPreferences

		/// <summary>
		/// These setters do no validation: every value, including an enum value outside its named
		/// members, is stored as given.
		/// </summary>
		public override QuotesDirection QuotesDirection { get; set; }
		public override ColumnDisplay ColumnDisplay { get; set; }
		public override TimeSeriesOrder Order { get; set; }
		public override BlanksStrategy BlanksStrategy { get; set; }
		public override bool IncludeAverage { get; set; }
		public override bool IncludeStandardDeviation { get; set; }
		public override bool IncludeMinimum { get; set; }
		public override bool IncludeMaximum { get; set; }
		public override bool MarkStaticData { get; set; }
		public override bool UnitCurrencyAlwaysVisible { get; set; }
		public override bool ShowDates { get; set; }
		public override bool ShowSymbolNameInHeader { get; set; }
		public override bool ShowDescriptionsInHeader { get; set; }
		public override bool ShowEmptyLineBelowHeader { get; set; }
		public override SymbolPrecision Precision { get; set; }
		public override StaticDataBehavior StaticData { get; set; }
		public override bool SkipWeekendsWhenAggregating { get; set; }
		public override bool KeepExistingFormatting { get; set; }
		public override HighLowAggregationMethod HighLowAggregationMethod { get; set; }
		public override CloseAggregationMethod CloseAggregationMethod { get; set; }
		public override bool FirstTime { get; set; }
		public override TimeZoneDisplay TimeZoneDisplay { get; set; }
        public override bool SettleForClose { get; set; }
		#endregion
	}
}
