/*
 * Turns text settings into typed values: frequency codes into a FrequencyMethod or GdmFrequency,
 * scale names into a ScaleMethod, range endpoints into a RangeMethod or DateRangeType, and date
 * strings into DateTime. All members are static and share no state. A range's frequency is
 * resolved along a chain: an explicit frequency on the range, then the first symbol's native code,
 * and failing both the spacing of the dates. Prefix tests use InStr, which returns a 1-based
 * position, so a result of 1 means the text starts with that code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Storm.Ui.VeldeliaConversion;
public class SeriesIndexer
{
    /// <summary>
    /// Dates are day-first; the ...2 variants also accept single-digit parts, e.g. 1-2-2020 9:5:0.
    /// </summary>
    public const string DefDateFormat = "dd-MM-yyyy";
    public const string DefDateFormat2 = "d-M-yyyy";
    public const string DefTimeFormat = "HH:mm:ss";
    public const string DefTimeFormat2 = "H:m:s";
    public const string DefMonthFormat = "MM-yyyy";
    public const string DefDatetimeFormat = DefDateFormat + " " + DefTimeFormat;
    public const string DefDatetimeFormat2 = DefDateFormat2 + " " + DefTimeFormat2;

    /// <summary>
    /// Whole names are compared ordinally without case, and short codes are matched as
    /// case-insensitive prefixes. Checks run top to bottom and the first match wins. Null, empty or
    /// unrecognised text gives Default.
    /// </summary>
    public static FrequencyMethod GetFrequencyMethod(string frequency)
    {
        if (string.IsNullOrEmpty(frequency)) return FrequencyMethod.Default;
        if (string.Compare(frequency, "default", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Default;
        if (string.Compare(frequency, "secondly", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Secondly;
        if (InStr(frequency, "s:", true) == 1) return FrequencyMethod.Secondly;
        if (string.Compare(frequency, "minutely", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Minutely;
        if (InStr(frequency, "sm:", true) == 1) return FrequencyMethod.Minutely;
        if (string.Compare(frequency, "hourly", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Hourly;
        if (InStr(frequency, "sh:", true) == 1) return FrequencyMethod.Hourly;
        if (string.Compare(frequency, "daily", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Daily;
        if (InStr(frequency, "d:", true) == 1) return FrequencyMethod.Daily;
        if (string.Compare(frequency, "weekly", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Weekly;
        if (InStr(frequency, "dw", true) == 1) return FrequencyMethod.Weekly;
        if (string.Compare(frequency, "business", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Business;
        if (InStr(frequency, "db:", true) == 1) return FrequencyMethod.Business;
        if (string.Compare(frequency, "monthly", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Monthly;
        if (InStr(frequency, "m:", true) == 1) return FrequencyMethod.Monthly;
        if (InStr(frequency, "mm:", true) == 1) return FrequencyMethod.Monthly;
        if (string.Compare(frequency, "quarterly", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Quarterly;
        if (InStr(frequency, "mq:", true) == 1) return FrequencyMethod.Quarterly;
        if (string.Compare(frequency, "annual", StringComparison.OrdinalIgnoreCase) == 0) return FrequencyMethod.Annually;
        if (InStr(frequency, "ma:", true) == 1) return FrequencyMethod.Annually;
        if (InStr(frequency, "q:", true) == 1) return FrequencyMethod.Secondly;
        // Text starting with H that was not matched above, such as 'hourly', is decided by the
        // part after the first comma, so 'H1,d:3' recurses on 'd:3' and gives Daily; with no comma
        // it gives Business.
        if (frequency.StartsWith("H", StringComparison.OrdinalIgnoreCase))
        {
            var bizFrequencies = frequency.Split(',');
            if (bizFrequencies.Length > 1)
                return GetFrequencyMethod(bizFrequencies[1]);
            return FrequencyMethod.Business;
        }

        if (frequency.StartsWith("SHPK", StringComparison.OrdinalIgnoreCase)) return FrequencyMethod.Hourly;
        if (frequency.StartsWith("SMPK", StringComparison.OrdinalIgnoreCase)) return FrequencyMethod.Minutely;
        if (frequency.StartsWith("MS", StringComparison.OrdinalIgnoreCase)) return FrequencyMethod.Monthly;
        return FrequencyMethod.Default;  // unknown
    }

    /// <summary>
    /// Takes the method from GetFrequencyMethod, the calendar from the first comma segment when
    /// that segment starts with H, and the interval from the text after the first colon (default
    /// 1). E.g. 'H1,d:3' gives Daily, calendar 'H1', interval 3. A null frequency throws at
    /// Contains.
    /// </summary>
    public static GdmFrequency GetGdmFrequency(string frequency)
    {
        var interval = 1;

        // Stripped before any parsing: 'H1,s:0' becomes 'H1' and gives Business with interval 1,
        // whereas left in, the recursion on 's:0' would give Secondly with interval 0.
        if (frequency.Contains(",s:0"))
            frequency = frequency.Replace(",s:0", string.Empty);

        var frequencyMethod = GetFrequencyMethod(frequency);
        string? calendar = null;

        var frequencySplit = frequency.Split(',');
        if (frequencySplit.Length > 1)
        {
            if (frequencySplit[0].StartsWith("H"))
                calendar = frequencySplit[0];
        }

        frequencySplit = frequency.Split(':');
        if (frequencySplit.Length > 1)
        {
            // Only the segment after the first colon is read, and Convert.ToInt32 throws
            // FormatException when that segment is not a whole number, e.g. 'd:x'.
            interval = Convert.ToInt32(frequencySplit[1]);
        }

        return new GdmFrequency(frequencyMethod, calendar, interval);
    }
    
    public static GdmFrequency GetGdmFrequency(
        GdmRangeUri rangeUri,
        MarketSymbolInfo? firstSymbol,
        IReadOnlyList<DateTime> dates)
    {
        // A non-Default method on the range is returned unchanged; without a symbol or native code
        // the dates alone decide.
        if (rangeUri.FrequencyMethod != FrequencyMethod.Default)
            return new GdmFrequency(rangeUri.FrequencyMethod, rangeUri.Calendar, rangeUri.Interval);

        if (firstSymbol == null
            || string.IsNullOrEmpty(firstSymbol.NativeFrequency))
        {
            return GetGdmFrequencyFromDates(dates);
        }

        var gdmFrequency = GetGdmFrequency(firstSymbol.NativeFrequency);

        // A Daily native code is checked against the dates and becomes Business when every date is
        // a weekday.
        if (gdmFrequency.FrequencyMethod == FrequencyMethod.Daily)
            return GetGdmDailyFrequencyFromDates(dates);

        return gdmFrequency;
    }
        
    /// <summary>
    /// Uses the smallest absolute gap between neighbouring dates, so the list order does not
    /// matter. The gap is read by its TimeSpan components, not its total: 1 h 30 min has Hours 1
    /// and gives Hourly, while 2 h falls into the minutes switch with Minutes 0 and gives Business.
    /// Duplicate dates make the gap zero, which also gives Business.
    /// </summary>
    public static GdmFrequency GetGdmFrequencyFromDates(IReadOnlyList<DateTime> dates)
    {
        // Below five dates no gaps are examined, and the calendar here is an empty string, not
        // null.
        if (dates.Count < 5)
            return new GdmFrequency(FrequencyMethod.Business, "", 1);
            
        var diffs = new List<TimeSpan>();
        for (var i = 0; i < dates.Count - 1; i++)
        {
            diffs.Add((dates[i] - dates[i + 1]).Duration());
        }
        var minDf = diffs.Min();

        if (minDf.Days > 0)
        {
            switch (minDf.Days)
            {
                case 1:
                    return GetGdmDailyFrequencyFromDates(dates);
                case 7:
                    return new GdmFrequency(FrequencyMethod.Weekly, null, 1);
                // A 28-day gap, such as 31 Jan to 28 Feb, gives Monthly, 92 days gives Quarterly
                // and 366 days Annually. Any other whole-day gap, such as 3 days, gives Business.
                case > 27 and < 32:
                    return new GdmFrequency(FrequencyMethod.Monthly, null, 1);
                case > 89 and < 93:
                    return new GdmFrequency(FrequencyMethod.Quarterly, null, 1);
                case > 364 and < 367:
                    return new GdmFrequency(FrequencyMethod.Annually, null, 1);
                default:
                    return new GdmFrequency(FrequencyMethod.Business, null, 1);
            }
        }
        else if (minDf.Hours == 1)
        {
            return new GdmFrequency(FrequencyMethod.Hourly, null, 1);
        }
        else
        {
            // This branch is reached only when Days is 0 and Hours is not 1. The interval equals
            // the minute step, so a 15-minute gap gives Minutely15 with interval 15.
            switch (minDf.Minutes)
            {
                case 1:
                    return new GdmFrequency(FrequencyMethod.Minutely, null, 1);
                case 5:
                    return new GdmFrequency(FrequencyMethod.Minutely5, null, 5);
                case 10:
                    return new GdmFrequency(FrequencyMethod.Minutely10, null, 10);
                case 15:
                    return new GdmFrequency(FrequencyMethod.Minutely15, null, 15);
                case 30:
                    return new GdmFrequency(FrequencyMethod.Minutely30, null, 30);
                default:
                    return new GdmFrequency(FrequencyMethod.Business, null, 1);
            }
        }
    }

    /// <summary>
    /// Returns Daily when any date fails IsWeekday; otherwise, and also for an empty list, it
    /// returns Business.
    /// </summary>
    public static GdmFrequency GetGdmDailyFrequencyFromDates(IReadOnlyList<DateTime> dates)
    {
        if (dates.Any(
                dt => !dt.IsWeekday()))
            return new GdmFrequency(FrequencyMethod.Daily, null, 1);

        return new GdmFrequency(FrequencyMethod.Business, null, 1);
    }

    /// <summary>
    /// Scale names are case-insensitive prefixes checked in order, so 'summed_x' gives Summed.
    /// 'none' and 'non_missing_amounted' differ at the fourth character and cannot overlap.
    /// </summary>
    public static ScaleMethod GetScale(string scale)
    {
        if (string.IsNullOrEmpty(scale)) return ScaleMethod.Default;
        if (InStr(scale, "default", true) == 1) return ScaleMethod.Default;
        if (InStr(scale, "averaged", true) == 1) return ScaleMethod.Averaged;
        if (InStr(scale, "summed", true) == 1) return ScaleMethod.Summed;
        if (InStr(scale, "beginning", true) == 1) return ScaleMethod.Beginning;
        if (InStr(scale, "end", true) == 1) return ScaleMethod.End;
        if (InStr(scale, "high", true) == 1) return ScaleMethod.High;
        if (InStr(scale, "low", true) == 1) return ScaleMethod.Low;
        if (InStr(scale, "multiplied", true) == 1) return ScaleMethod.Multiplied;
        if (InStr(scale, "missing_amounted", true) == 1) return ScaleMethod.MissingAmounted;
        if (InStr(scale, "non_missing_amounted", true) == 1) return ScaleMethod.NonMissingAmounted;
        if (InStr(scale, "and", true) == 1) return ScaleMethod.And;
        if (InStr(scale, "or", true) == 1) return ScaleMethod.Or;
        if (InStr(scale, "none", true) == 1) return ScaleMethod.None;
        return ScaleMethod.Default;
    }

    public static int InStr(string source, string value, bool ignoreCase = false)
    {
        return InStr(1, source, value, ignoreCase);
    }

    /// <summary>
    /// Returns the 1-based position of value in source, starting the search at start. It returns 0
    /// when value is not found, and -1 when either string is null, source is empty or start lies
    /// past its end. The ignoreCase search uses the current culture and ignores case, kana type and
    /// width, so its result can depend on the thread's culture.
    /// </summary>
    public static int InStr(int start, string source, string value, bool ignoreCase = false)
    {
        if (start < 1)
            throw new ArgumentException("Argument 'start' must be greater than zero.");

        if (source == null || value == null)
            return -1;

        var sourceLength = source.Length;
        start--;
        if (start > sourceLength || sourceLength == 0)
            return -1;

        var valueLength = value.Length;

        // An empty value returns the zero-based start, e.g. 0 for start 1.
        if (valueLength == 0)
            return start;

        return ignoreCase switch
        {
            true => CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                        source: source,
                        value: value,
                        startIndex: start,
                        options: CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth) + 1,
            false => CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                        source: source,
                        value: value,
                        startIndex: start,
                        options: CompareOptions.Ordinal) + 1
        };

    }

    /// <summary>
    /// The first match wins: relative if either end is relative, then preset, then open-ended when
    /// either end is blank, from is 'min' or to is 'max', and otherwise Custom. E.g. '01-01-2020'
    /// to 'max' gives OpenEnded.
    /// </summary>
    public static RangeMethod GetRange(string? from, string? to)
    {
        if (IsRelative(from) || IsRelative(to)) return RangeMethod.Relative;
        if (IsPreset(from) || IsPreset(to)) return RangeMethod.Preset;
        if (string.IsNullOrEmpty(from?.Trim()) || string.IsNullOrEmpty(to?.Trim())) return RangeMethod.OpenEnded;
        if (string.Compare(from, "min", StringComparison.OrdinalIgnoreCase) == 0
            || string.Compare(to, "max", StringComparison.OrdinalIgnoreCase) == 0)
            return RangeMethod.OpenEnded;
        return RangeMethod.Custom;
    }

    public static bool IsRelative(string? value)
    {
        value = value?.Trim() ?? string.Empty;
        // Because && binds tighter than ||, this reads: a leading T or t unless the text starts
        // with 'TT', a leading S unless it starts with 'SS', or a leading L. So 's1' is false,
        // 'tt' is true and null is false.
        return (value.StartsWith("T", StringComparison.Ordinal)
                || value.StartsWith("t", StringComparison.Ordinal))
                    && !value.StartsWith("TT", StringComparison.Ordinal)
               || value.StartsWith("S", StringComparison.Ordinal)
                    && !value.StartsWith("SS", StringComparison.Ordinal)
               || value.StartsWith("L", StringComparison.Ordinal);
    }

    public static bool IsPreset(string? value)
    {
        value = value?.Trim() ?? string.Empty;
        // Spaces are removed, so a member name typed with spaces between its words still parses; a
        // parse that yields Default counts as not preset.
        value = value.Replace(" ", string.Empty);
        var parsing = Enum<RangeMethod>.TryParse(value, true, out var parsed);
        return parsing && parsed != RangeMethod.Default;
    }

    public static bool IsOpenEnded(string? value)
    {
        value = value?.Trim();
        // True for null, blank, 'min' or 'max' in any case after trimming.
        return string.IsNullOrEmpty(value)
               || string.Compare(value, "min", StringComparison.OrdinalIgnoreCase) == 0
               || string.Compare(value, "max", StringComparison.OrdinalIgnoreCase) == 0;
    }

    public static DateRangeType GetDateRangeType(string value)
    {
        if (IsRelative(value)) return DateRangeType.Relative;
        if (IsOpenEnded(value)) return DateRangeType.Open;
        return DateRangeType.Custom;
    }

    public static bool TryParseToDate(string value, out DateTime result)
    {
        // Only these exact formats are accepted, in invariant culture: '03-2021' gives 1 March
        // 2021, and '01-02-2020' gives 1 February.
        return DateTime
            .TryParseExact(
                value,
                new[]
                {
                    DefMonthFormat, DefDateFormat, DefDatetimeFormat, DefDateFormat2,
                    DefDatetimeFormat2
                },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result);
    }
}
