using System.Globalization;
using System.Resources;

namespace Storm.Ui.Properties
{
    /// <summary>
    /// Strongly typed access to the strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager("Storm.Ui.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        internal static string VeldeliaConversion_Issues_GcbHeaderTwoColumns => ResourceManager.GetString("VeldeliaConversion_Issues_GcbHeaderTwoColumns", Culture);

        internal static string VeldeliaConversion_Issues_GcbHeaderTwoRows => ResourceManager.GetString("VeldeliaConversion_Issues_GcbHeaderTwoRows", Culture);

        internal static string VeldeliaConversion_Issues_GdmAverageFillMethod => ResourceManager.GetString("VeldeliaConversion_Issues_GdmAverageFillMethod", Culture);

        internal static string VeldeliaConversion_Issues_GdmCalendarRuleRange => ResourceManager.GetString("VeldeliaConversion_Issues_GdmCalendarRuleRange", Culture);

        internal static string VeldeliaConversion_Issues_GdmDateRulesWithTimeOfDay => ResourceManager.GetString("VeldeliaConversion_Issues_GdmDateRulesWithTimeOfDay", Culture);

        internal static string VeldeliaConversion_Issues_GdmErrorConvertingRuleRange => ResourceManager.GetString("VeldeliaConversion_Issues_GdmErrorConvertingRuleRange", Culture);

        internal static string VeldeliaConversion_Issues_GdmErrorSymbol => ResourceManager.GetString("VeldeliaConversion_Issues_GdmErrorSymbol", Culture);

        internal static string VeldeliaConversion_Issues_GdmHistoryHeaderTwoColumns => ResourceManager.GetString("VeldeliaConversion_Issues_GdmHistoryHeaderTwoColumns", Culture);

        internal static string VeldeliaConversion_Issues_GdmHistoryHeaderTwoRows => ResourceManager.GetString("VeldeliaConversion_Issues_GdmHistoryHeaderTwoRows", Culture);

        internal static string VeldeliaConversion_Issues_GdmMissingAggregationMethod => ResourceManager.GetString("VeldeliaConversion_Issues_GdmMissingAggregationMethod", Culture);

        internal static string VeldeliaConversion_Issues_GdmNoAggregationMethod => ResourceManager.GetString("VeldeliaConversion_Issues_GdmNoAggregationMethod", Culture);

        internal static string VeldeliaConversion_Issues_GdmNoDefaultFieldFound => ResourceManager.GetString("VeldeliaConversion_Issues_GdmNoDefaultFieldFound", Culture);

        internal static string VeldeliaConversion_Issues_GdmNoSymbolCurveFound => ResourceManager.GetString("VeldeliaConversion_Issues_GdmNoSymbolCurveFound", Culture);

        internal static string VeldeliaConversion_Issues_GdmNoSymbolFound => ResourceManager.GetString("VeldeliaConversion_Issues_GdmNoSymbolFound", Culture);

        internal static string VeldeliaConversion_Issues_GdmProfileNoExist => ResourceManager.GetString("VeldeliaConversion_Issues_GdmProfileNoExist", Culture);

        internal static string VeldeliaConversion_Issues_GdmRangeFromSection => ResourceManager.GetString("VeldeliaConversion_Issues_GdmRangeFromSection", Culture);

        internal static string VeldeliaConversion_Issues_GdmRangeToSection => ResourceManager.GetString("VeldeliaConversion_Issues_GdmRangeToSection", Culture);

        internal static string VeldeliaConversion_Issues_GdmReplaceMissingValue => ResourceManager.GetString("VeldeliaConversion_Issues_GdmReplaceMissingValue", Culture);

        internal static string VeldeliaConversion_Issues_GdmSecondlyFrequency => ResourceManager.GetString("VeldeliaConversion_Issues_GdmSecondlyFrequency", Culture);

        internal static string VeldeliaConversion_Issues_GdmSkip => ResourceManager.GetString("VeldeliaConversion_Issues_GdmSkip", Culture);

        internal static string VeldeliaConversion_Issues_GdmSparseTimeSeries => ResourceManager.GetString("VeldeliaConversion_Issues_GdmSparseTimeSeries", Culture);

        internal static string VeldeliaConversion_Issues_GdmTimeZone => ResourceManager.GetString("VeldeliaConversion_Issues_GdmTimeZone", Culture);

        internal static string VeldeliaConversion_Issues_GdmTimeseriesTypes => ResourceManager.GetString("VeldeliaConversion_Issues_GdmTimeseriesTypes", Culture);

        internal static string VeldeliaConversion_Issues_GdmWrongCurveType => ResourceManager.GetString("VeldeliaConversion_Issues_GdmWrongCurveType", Culture);
    }
}
