/*
 * Translates between Aggregation values and the short labels shown in the UI, in both directions,
 * and exposes this as a WPF value converter. Two static maps are built from the same label list
 * and drive the fixed cases. One maps a label to an aggregation for parsing. The other maps an
 * aggregation to a label for display, and it also holds settlement-price variants of the periodic
 * aggregations so they share the plain labels. Intraday aggregations are in neither map; they are
 * written and parsed as a minute count with a "min" suffix. Convert and ConvertBack delegate to
 * ToDisplayName and FromDisplayName and report unusable input as UnsetValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class AggregationDisplayNameConverter : IValueConverter
    {
        /// <summary>
        /// Both spellings are accepted when parsing, but ToDisplayName writes only the first, so
        /// "15 min." reads back and displays as "15 min".
        /// </summary>
        private static readonly string[] _intradaySuffixes = { "min", "min." };
        /// <summary>
        /// These seasonal instances must stay declared above the two maps, because static
        /// initializers run in textual order and moving them below would put null values into the
        /// maps; ToDisplayName also looks up these exact instances.
        /// </summary>
        private static readonly Aggregation __dailySeasonal   = Aggregation.Seasonal(SeasonalType.Daily);
        private static readonly Aggregation __weeklySeasonal  = Aggregation.Seasonal(SeasonalType.Weekly);
        private static readonly Aggregation __monthlySeasonal = Aggregation.Seasonal(SeasonalType.Monthly);

        public static AggregationDisplayNameConverter Default { get; } = new AggregationDisplayNameConverter();

        /// <summary>
        /// Label-to-aggregation map used only by FromDisplayName; each label appears once here.
        /// </summary>
        private static readonly ReadOnlyMap<string, Aggregation> __aggregations = new[]
        {
            new KeyValuePair<string, Aggregation>("Daily",             Aggregation.Daily),
            new KeyValuePair<string, Aggregation>("Weekly",            Aggregation.Weekly()),
            new KeyValuePair<string, Aggregation>("Monthly",           Aggregation.Monthly()),
            new KeyValuePair<string, Aggregation>("Curve",             Aggregation.ForwardCurve),
            new KeyValuePair<string, Aggregation>("Quarterly",         Aggregation.Quarterly()),
            new KeyValuePair<string, Aggregation>("Yearly",            Aggregation.Yearly()),
            new KeyValuePair<string, Aggregation>("Tick",              Aggregation.Tick),
            new KeyValuePair<string, Aggregation>("Block",             Aggregation.Block),
            new KeyValuePair<string, Aggregation>("Seasonal Daily",    __dailySeasonal),
            new KeyValuePair<string, Aggregation>("Seasonal Weekly",   __weeklySeasonal),
            new KeyValuePair<string, Aggregation>("Seasonal Monthly",  __monthlySeasonal),
        }.ToReadOnlyMap();

        /// <summary>
        /// Aggregation-to-label map built by reversing the same label list and appending settlement
        /// variants, so several aggregations can share one label while that label parses back only
        /// to the variant listed in __aggregations.
        /// </summary>
        private static readonly ReadOnlyMap<Aggregation, string> __displayNames = new ReadOnlyMap<Aggregation, string>(ToDisplayNamePairs(new[]
        {
            new KeyValuePair<string, Aggregation>("Daily",             Aggregation.Daily),
            new KeyValuePair<string, Aggregation>("Weekly",            Aggregation.Weekly()),
            new KeyValuePair<string, Aggregation>("Monthly",           Aggregation.Monthly()),
            new KeyValuePair<string, Aggregation>("Curve",             Aggregation.ForwardCurve),
            new KeyValuePair<string, Aggregation>("Quarterly",         Aggregation.Quarterly()),
            new KeyValuePair<string, Aggregation>("Yearly",            Aggregation.Yearly()),
            new KeyValuePair<string, Aggregation>("Tick",              Aggregation.Tick),
            new KeyValuePair<string, Aggregation>("Block",             Aggregation.Block),
            new KeyValuePair<string, Aggregation>("Seasonal Daily",    __dailySeasonal),
            new KeyValuePair<string, Aggregation>("Seasonal Weekly",   __weeklySeasonal),
            new KeyValuePair<string, Aggregation>("Seasonal Monthly",  __monthlySeasonal),
        }));

        /// <summary>
        /// Throws ArgumentNullException for null, and ArgumentException for any aggregation that is
        /// not intraday, not one of the three seasonal types and not a key of __displayNames.
        /// </summary>
        public static string ToDisplayName(Aggregation aggregation)
        {
            if (aggregation == null)
            {
                throw new ArgumentNullException(nameof(aggregation));
            }
            if (aggregation.Type == AggregationType.Intraday)
            {
                // An intraday aggregation of 30 minutes becomes "30 min".
                return $"{aggregation.Minutes} {_intradaySuffixes[0]}";
            }
            if (aggregation.Type == AggregationType.Seasonal)
            {
                // Any other seasonal type falls through to the general lookup below and throws
                // there unless it is a map key.
                switch (aggregation.SeasonalType)
                {
                    case SeasonalType.Daily:    return __displayNames[__dailySeasonal];
                    case SeasonalType.Weekly:   return __displayNames[__weeklySeasonal];
                    case SeasonalType.Monthly:  return __displayNames[__monthlySeasonal];
                }
            }
            if (__displayNames.TryGetValue(aggregation, out string result))
            {
                return result;
            }

            throw new ArgumentException("Invalid aggregation", nameof(aggregation));
        }

        public static bool FromDisplayName(string displayName, out Aggregation aggregation)
        {
            if (displayName == null)
            {
                throw new ArgumentNullException(nameof(displayName));
            }
            // Trimming lets padded text such as " Weekly " match a map key.
            displayName = displayName.Trim();
            if (__aggregations.TryGetValue(displayName, out aggregation))
            {
                return true;
            }

            // If no suffix matches, the whole text is parsed, so a bare "15" is also read as 15
            // minutes.
            string intradayMinutesPart = displayName;
            foreach (string suffix in _intradaySuffixes)
            {
                // "min" is tried first; "30 min." does not end with it, so it matches "min."
                // instead.
                if (displayName.EndsWith(suffix))
                {
                    intradayMinutesPart = displayName.Substring(0, displayName.Length - suffix.Length);
                    break;
                }
            }
            // int.TryParse tolerates the space left after the suffix is removed, so "45 min"
            // becomes "45 " and then 45; values outside 1 to 720, such as "0 min" or "721", fail
            // and the method returns false.
            if (int.TryParse(intradayMinutesPart, out var minutes) &&
                (minutes >= 1) &&
                (minutes <= 720))
            {
                aggregation = Aggregation.Intraday(minutes);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Anything that is not an Aggregation, null included, yields UnsetValue; an unmapped
        /// aggregation still throws from ToDisplayName.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Aggregation aggregation)
            {
                return ToDisplayName(aggregation);
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The type test also rules out null, which FromDisplayName would reject with an
            // exception.
            if ((value is string displayName) && FromDisplayName(displayName, out var aggregation))
            {
                return aggregation;
            }
            return DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Yields each pair of the given list reversed, then the settlement-price versions of
        /// weekly, monthly, quarterly and yearly under the same labels as their default versions.
        /// </summary>
        internal static IEnumerable<KeyValuePair<Aggregation, string>> ToDisplayNamePairs(KeyValuePair<string, Aggregation>[] aggregations)
        {
            foreach (var p in aggregations)
            {
                yield return new KeyValuePair<Aggregation, string>(p.Value, p.Key);
            }
            yield return new KeyValuePair<Aggregation, string>(Aggregation.Weekly(AggregatedPriceSelection.Settlement), "Weekly");
            yield return new KeyValuePair<Aggregation, string>(Aggregation.Monthly(AggregatedPriceSelection.Settlement), "Monthly");
            yield return new KeyValuePair<Aggregation, string>(Aggregation.Quarterly(AggregatedPriceSelection.Settlement), "Quarterly");
            yield return new KeyValuePair<Aggregation, string>(Aggregation.Yearly(AggregatedPriceSelection.Settlement), "Yearly");
        }
    }
}
