/*
 * Models a data frequency as a type, an interval count and, for weekly data only, the day the week
 * starts. It converts that to and from a short text form such as "M:7" or "DW:1,D:3". TryParse
 * reads the text through one regular expression built from the ShortNames codes, and Serialize
 * writes the same codes back, so both depend on those constants. DisplayString and
 * VeldeliaDisplayString derive two labels from the same three values through GetDisplayName.
 * Equality includes the week start, but ordering uses only type and interval.
 */
using System;
using JetBrains.Annotations;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    /// <summary>
    /// Defines values for the frequency at which Veldelia shows data.
    /// If the <see cref="FrequencyType"/> is <see cref="VeldeliaSymbolFrequencyType.Weekly"/> the <see cref="WeekStart"/> text box appears prior to entering 'D1'.
    /// Entering 'D1' sets Monday as the <see cref="WeekStart"/> day.
    /// </summary>
    public class VeldeliaSymbolFrequency : IEquatable<VeldeliaSymbolFrequency>, IComparable<VeldeliaSymbolFrequency>
    {
        /// <summary>
        /// Sunday is the assumed week start: Serialize omits it, and the Veldelia label shows plain
        /// "Weekly" for it.
        /// </summary>
        public const VeldeliaWeeklyFrequencyDay DefaultWeekStart = VeldeliaWeeklyFrequencyDay.Sunday;
        public const int DefaultInterval = 1;

        /// <summary>
        /// The pattern has two alternatives. The first is a code, a colon and an interval, with an
        /// optional ",D:" week-start digit from 1 to 7. The second is the weekly code, a comma and
        /// space, then "D" plus a digit. The pattern is not anchored, so a match anywhere in the
        /// input counts. Backtracking lets "M" give way to "MQ" or "MA" despite the listed order.
        /// </summary>
        private const string __frequencyRegex =
            @"((?<short_name>" + ShortNames.Monthly + "|" +
            ShortNames.Business + "|" +
            ShortNames.Weekly + "|" +
            ShortNames.Daily + "|" +
            ShortNames.Quarterly + "|" +
            ShortNames.Annual + "|" +
            ShortNames.Hourly + "|" +
            ShortNames.Minutely + @"):(?<interval>\d+)(,D:(?<interval_week_start>[1-7]))?|(" +
            ShortNames.Weekly + @", (?<week_start>D[1-7])))";

        private static class ShortNames
        {
            /// <summary>
            /// TryGetAggregationFromShortName compares against these upper-case codes, which is why
            /// parsed text is upper-cased before the lookup.
            /// </summary>
            public const string
                Daily = "D",
                Business = "DB",
                Weekly = "DW",
                Monthly = "M",
                Quarterly = "MQ",
                Annual = "MA",
                Hourly = "SH",
                Minutely = "SM";
        }

        /// <summary>
        /// Any DayOfWeek value outside the seven named days maps to Sunday. For types other than
        /// Weekly, WeekStart keeps the enum's default value, which still takes part in Equals and
        /// GetHashCode.
        /// </summary>
        public VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType aggregation, int interval, DayOfWeek weekStart)
        {
            FrequencyType = aggregation;
            Interval = interval;

            if (aggregation == VeldeliaSymbolFrequencyType.Weekly)
            {
                WeekStart = weekStart switch
                {
                    DayOfWeek.Friday => VeldeliaWeeklyFrequencyDay.Friday,
                    DayOfWeek.Monday => VeldeliaWeeklyFrequencyDay.Monday,
                    DayOfWeek.Saturday => VeldeliaWeeklyFrequencyDay.Saturday,
                    DayOfWeek.Sunday => VeldeliaWeeklyFrequencyDay.Sunday,
                    DayOfWeek.Thursday => VeldeliaWeeklyFrequencyDay.Thursday,
                    DayOfWeek.Tuesday => VeldeliaWeeklyFrequencyDay.Tuesday,
                    DayOfWeek.Wednesday => VeldeliaWeeklyFrequencyDay.Wednesday,
                    _ => VeldeliaWeeklyFrequencyDay.Sunday
                };
            }
        }

        /// <summary>
        /// weekStart is ignored unless the type is Weekly, so a Daily frequency built with Monday
        /// equals one built with Sunday.
        /// </summary>
        public VeldeliaSymbolFrequency(
            VeldeliaSymbolFrequencyType aggregation,
            int interval = DefaultInterval,
            VeldeliaWeeklyFrequencyDay weekStart = DefaultWeekStart)
        {
            FrequencyType = aggregation;
            Interval = interval;

            if (aggregation == VeldeliaSymbolFrequencyType.Weekly)
            {
                WeekStart = weekStart;
            }
        }

        public VeldeliaSymbolFrequencyType FrequencyType { get; }
        public int Interval { get; }
        public VeldeliaWeeklyFrequencyDay WeekStart { get; }

        public string DisplayString => GetDisplayName(FrequencyType, Interval, WeekStart).displayString;
        public string VeldeliaDisplayString => GetDisplayName(FrequencyType, Interval, WeekStart).veldeliaDisplayString;

        /// <summary>
        /// Monday through Saturday map to 1 to 6. Sunday and any other value give null, which is
        /// how GetDisplayName shows plain "Weekly" for Sunday.
        /// </summary>
        public static int? ConvertVeldeliaDayToMvDay(VeldeliaWeeklyFrequencyDay day)
        {
            switch (day)
            {
                case VeldeliaWeeklyFrequencyDay.Monday:
                    return 1;
                case VeldeliaWeeklyFrequencyDay.Tuesday:
                    return 2;
                case VeldeliaWeeklyFrequencyDay.Wednesday:
                    return 3;
                case VeldeliaWeeklyFrequencyDay.Thursday:
                    return 4;
                case VeldeliaWeeklyFrequencyDay.Friday:
                    return 5;
                case VeldeliaWeeklyFrequencyDay.Saturday:
                    return 6;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A frequency is coarser than another on the condition that it decreases the number of data
        /// points provided relative to its comparand. In other words.
        /// <list type="number">
        /// <item>equal time is represented by different number of data points.</item>
        /// <item>intraday data is more granular than annual, therefore annual is coarser than intraday.</item>
        /// </list>
        /// </summary>
        public bool IsCoarserThan([NotNull] VeldeliaSymbolFrequency other) => CompareTo(other) > 0;

        /// <summary>
        /// A frequency is finer than another on the condition that it increases the number of data
        /// points provided relative to its comparand. In other words.
        /// <list type="number">
        /// <item>equal time is represented by different number of data points.</item>
        /// <item>intraday data is more granular than annual, therefore intraday is finer than annual.</item>
        /// </list>
        /// </summary>
        public bool IsFinerThan([NotNull] VeldeliaSymbolFrequency other) => CompareTo(other) < 0;

        /// <summary>
        /// Takes strings of the form;
        ///
        /// M:7 for 7 months
        /// MA:3 for 3 years
        /// MQ:2 for 2 quarters
        /// </summary>
        public static bool TryParse(string rawString, out VeldeliaSymbolFrequency result)
        {
            // A null input becomes empty text. Every alternative of the pattern needs at least one
            // character, so empty text never matches and the method returns false.
            if (rawString == null)
            {
                rawString = string.Empty;
            }

            // result stays null on every false return.
            result = null;

            var match = System.Text.RegularExpressions.Regex.Match(rawString, __frequencyRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success && match.Groups is { } groups)
            {
                var shortNameGroup = groups["short_name"];
                var intervalGroup = groups["interval"];
                var intervalWeekStartGroup = groups["interval_week_start"];

                // The code-and-interval form is checked first. Once it has matched, a failure
                // inside returns false without trying the weekly form.
                if (shortNameGroup.Success && intervalGroup.Success)
                {
                    // int.TryParse fails only when the digits overflow an int, as in
                    // "M:99999999999". For "mq:2", the code is upper-cased to "MQ", giving
                    // Quarterly with interval 2.
                    if (int.TryParse(intervalGroup.Value, out var intervalInt) && TryGetAggregationFromShortName(shortNameGroup.Value.ToUpperInvariant(), out var frequency))
                    {
                        // The regex limits the week-start digit to 1 to 7, so int.Parse cannot
                        // fail, and the digit is cast straight to the day enum. For non-weekly
                        // types the constructor discards it.
                        result = new VeldeliaSymbolFrequency(frequency, intervalInt, intervalWeekStartGroup.Success ? (VeldeliaWeeklyFrequencyDay)int.Parse(intervalWeekStartGroup.Value) : DefaultWeekStart);
                        return true;
                    }

                    return false;
                }

                var weekStartGroupString = groups["week_start"];
                // The weekly form "DW, D3" drops the leading "D", casts 3 to the day enum and uses
                // interval 1.
                if (weekStartGroupString.Success && int.TryParse(weekStartGroupString.Value.Substring(1), out var weekStartInt))
                {
                    result = new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Weekly, DefaultInterval, (VeldeliaWeeklyFrequencyDay)weekStartInt);
                    return true;
                }
            }

            return false;
        }

        public static string Serialize(VeldeliaSymbolFrequency frequency)
        {
            // Each type maps back to the code TryParse accepts. Any other value goes to
            // ThrowUnknownValue.
            var shortName = frequency.FrequencyType switch
            {
                VeldeliaSymbolFrequencyType.Business => ShortNames.Business,
                VeldeliaSymbolFrequencyType.Daily => ShortNames.Daily,
                VeldeliaSymbolFrequencyType.Weekly => ShortNames.Weekly,
                VeldeliaSymbolFrequencyType.Monthly => ShortNames.Monthly,
                VeldeliaSymbolFrequencyType.Quarterly => ShortNames.Quarterly,
                VeldeliaSymbolFrequencyType.Annual => ShortNames.Annual,
                VeldeliaSymbolFrequencyType.Hourly => ShortNames.Hourly,
                VeldeliaSymbolFrequencyType.Minutely => ShortNames.Minutely,
                _ => ThrowUnknownValue<string>(frequency),
            };

            // The week start is written only for weekly data that does not start on Sunday, as its
            // numeric value. For example, weekly interval 2 with numeric start 3 gives "DW:2,D:3",
            // which TryParse reads back to the same value.
            return frequency.FrequencyType == VeldeliaSymbolFrequencyType.Weekly && frequency.WeekStart != DefaultWeekStart
                ? $"{shortName}:{frequency.Interval},D:{(short)frequency.WeekStart}"
                : $"{shortName}:{frequency.Interval}";
        }

        /// <summary>
        /// Two nulls are equal, and a single null is unequal to any instance.
        /// </summary>
        public static bool operator ==(VeldeliaSymbolFrequency a, VeldeliaSymbolFrequency b)
        {
            return a is null
                ? b is null
                : a.Equals(b);
        }

        public static bool operator !=(VeldeliaSymbolFrequency a, VeldeliaSymbolFrequency b)
        {
            return a is null
                ? b is not null
                : !a.Equals(b);
        }

        private static T ThrowUnknownValue<T>(object aggregation)
        {
            // The error is raised through ExceptionHelpers. The default return lets this generic
            // method stand as a switch arm of any result type.
            ExceptionHelpers.ThrowArgument("Unknown value " + aggregation);
            return default!;
        }

        /// <summary>
        /// This is an exact, case-sensitive match on the upper-case codes. An unknown code returns
        /// false and leaves the enum's default value in aggregation.
        /// </summary>
        private static bool TryGetAggregationFromShortName(string shortName, out VeldeliaSymbolFrequencyType aggregation)
        {
            (VeldeliaSymbolFrequencyType result, bool success) = shortName switch
            {
                ShortNames.Daily => (VeldeliaSymbolFrequencyType.Daily, success: true),
                ShortNames.Business => (VeldeliaSymbolFrequencyType.Business, success: true),
                ShortNames.Weekly => (VeldeliaSymbolFrequencyType.Weekly, success: true),
                ShortNames.Quarterly => (VeldeliaSymbolFrequencyType.Quarterly, success: true),
                ShortNames.Monthly => (VeldeliaSymbolFrequencyType.Monthly, success: true),
                ShortNames.Annual => (VeldeliaSymbolFrequencyType.Annual, success: true),
                ShortNames.Hourly => (VeldeliaSymbolFrequencyType.Hourly, success: true),
                ShortNames.Minutely => (VeldeliaSymbolFrequencyType.Minutely, success: true),
                _ => (default(VeldeliaSymbolFrequencyType), success: false)
            };
            aggregation = result;
            return success;
        }

        private static (string displayString, string veldeliaDisplayString) GetDisplayName(VeldeliaSymbolFrequencyType frequencyType, int interval = DefaultInterval, VeldeliaWeeklyFrequencyDay weekStartDay = DefaultWeekStart)
        {
            // The first label is the general one and the second is the Veldelia name: Business
            // gives "Daily" and "Business", and Annual gives "Yearly" and "Annual". For Weekly,
            // the first label names the start day only for Monday to Saturday, casting its numeric
            // value to DayOfWeek. The second label names the day whenever it is not Sunday.
            var (displayString, veldeliaDisplayString) = frequencyType switch
            {
                VeldeliaSymbolFrequencyType.Business => ("Daily", "Business"),
                VeldeliaSymbolFrequencyType.Daily => ("Daily", "Daily"),
                VeldeliaSymbolFrequencyType.Weekly => (
                    ConvertVeldeliaDayToMvDay(weekStartDay).HasValue
                        ? $"Weekly st. from {(DayOfWeek)weekStartDay}"
                        : "Weekly",
                    weekStartDay == DefaultWeekStart
                        ? "Weekly"
                        : $"Weekly st. from {weekStartDay}"),
                VeldeliaSymbolFrequencyType.Monthly => ("Monthly", "Monthly"),
                VeldeliaSymbolFrequencyType.Quarterly => ("Quarterly", "Quarterly"),
                VeldeliaSymbolFrequencyType.Annual => ("Yearly", "Annual"),
                VeldeliaSymbolFrequencyType.Hourly => ("Intraday", "Hourly"),
                VeldeliaSymbolFrequencyType.Minutely => ("Intraday", "Minutely"),
                _ => ThrowUnknownValue<(string displayString, string genericDisplayString)>(frequencyType),
            };

            // A non-default interval prefixes both labels, so Monthly with interval 3 gives "3 -
            // Monthly".
            return interval != DefaultInterval
                ? ($"{interval} - {displayString}", $"{interval} - {veldeliaDisplayString}")
                : (displayString, veldeliaDisplayString);
        }

        /// <summary>
        /// other must not be null. WeekStart is ignored here, so weekly frequencies that differ
        /// only in start day compare as 0 while Equals reports them unequal. IsCoarserThan and
        /// IsFinerThan inherit this order.
        /// </summary>
        public int CompareTo(VeldeliaSymbolFrequency other)
        {
            // GenericSymbolFrequencyType must be ordered from smallest to largest time frame
            var aggregationComparison = FrequencyType.CompareTo(other.FrequencyType);
            // Interval decides only ties within one type, so the type order outweighs any interval
            // count.
            return aggregationComparison != 0
                ? aggregationComparison
                : Interval.CompareTo(other.Interval);
        }

        /// <summary>
        /// This is display text. Serialized gives the form that TryParse accepts.
        /// </summary>
        public override string ToString() => DisplayString;
        public string Serialized() => Serialize(this);

        #region Equals & Hash

        /// <summary>
        /// Equality and the hash both cover type, interval and week start, so the two stay
        /// consistent with each other.
        /// </summary>
        public override bool Equals(object? obj) => obj is VeldeliaSymbolFrequency other && Equals(other);
        public override int GetHashCode() =>
            HashCodeUtils.Combine(
                FrequencyType.GetHashCode(),
                Interval,
                WeekStart.GetHashCode()
            );

        public bool Equals(VeldeliaSymbolFrequency other) =>
            other is not null
            && FrequencyType == other.FrequencyType
            && Interval == other.Interval
            && WeekStart == other.WeekStart;
        #endregion
    }
}
