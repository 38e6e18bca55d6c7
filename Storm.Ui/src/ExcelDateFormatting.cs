/*
 * Recognizes the fixed date number-format strings defined here and reads Excel's regional date and
 * time settings. The Is* predicates compare a format string against the invariant constants or the
 * marker returned by GetLocalLongDateFormat. GetLocalShortDateFormat queries the live Excel
 * application through GetDateFormatInfo on each call, so its result follows whatever regional
 * settings Excel reports at that moment.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    using Excel = Microsoft.Office.Interop.Excel;

    internal static class ExcelDateFormatting
    {
        // Microsoft officejs default "m/d/yyyy;@" includes ";@" which prevents code from working, fixed it in a copy
        public const string InvariantShortDate = "m/d/yyyy";
        public const string InvariantYearMonth = "yyyy m";
        public const string InvariantMonthDay = "mmmm d";
        /// <summary>
        /// Reads each date and time setting from Application.International into a new
        /// DateFormatInfo; every call makes fresh queries to Excel and caches nothing.
        /// </summary>
        public static DateFormatInfo GetDateFormatInfo(Excel.Application app)
        {
            var format = new DateFormatInfo();
            format.YearCode = app.International[Excel.XlApplicationInternational.xlYearCode];
            format.MonthCode = app.International[Excel.XlApplicationInternational.xlMonthCode];
            format.DayCode = app.International[Excel.XlApplicationInternational.xlDayCode];
            format.DateSeparator = app.International[Excel.XlApplicationInternational.xlDateSeparator];

            format.YearIn4Digits = app.International[Excel.XlApplicationInternational.xl4DigitYears];
            format.MonthLeadingZero = app.International[Excel.XlApplicationInternational.xlMonthLeadingZero];
            format.DayLeadingZero = app.International[Excel.XlApplicationInternational.xlDayLeadingZero];
            // The date order value arrives boxed as a double, so it must be unboxed to double
            // before narrowing to int and then to the DateOrder enum; unboxing straight to int
            // would throw.
            format.DateOrder = (DateOrder)(int)(double)app.International[Excel.XlApplicationInternational.xlDateOrder];
            format.Using24HourClock = app.International[Excel.XlApplicationInternational.xl24HourClock];

            format.HourCode = app.International[Excel.XlApplicationInternational.xlHourCode];
            format.MinuteCode = app.International[Excel.XlApplicationInternational.xlMinuteCode];
            format.SecondCode = app.International[Excel.XlApplicationInternational.xlSecondCode];
            format.TimeLeadingZero = app.International[Excel.XlApplicationInternational.xlTimeLeadingZero];
            format.TimeSeparator = app.International[Excel.XlApplicationInternational.xlTimeSeparator];

            return format;
        }
        public static string GetLocalLongDateFormat()
        {
            return "[$-F800]"; // maps to system locale, rely on Excel to parse this properly
        }

        public static bool IsLongDateFormat(string format)
        {
            // A substring test rather than equality, so a full format that starts with the marker,
            // such as "[$-F800]dddd, mmmm dd, yyyy", counts as long; a null format gives false.
            return format?.Contains(GetLocalLongDateFormat()) ?? false;
        }
        public static bool IsShortDateFormat(string format)
        {
            // Whole-string ordinal match that ignores case: "M/D/YYYY" matches, but "m/d/yyyy;@"
            // or null does not.
            return string.Equals(InvariantShortDate, format, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsYearMonthFormat(string format)
        {
            return string.Equals(InvariantYearMonth, format, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsMonthDayFormat(string format)
        {
            return string.Equals(InvariantMonthDay, format, StringComparison.OrdinalIgnoreCase);
        }
        public static string GetLocalShortDateFormat(Excel.Application app)
        {
            return GetDateFormatInfo(app).ShortDateFormat;
        }
    }
}
