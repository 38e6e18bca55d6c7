using Ellevo.Data;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using static System.DateTime;

namespace Storm.Layout
{
    public static class CurveDateUtils
    {
        private static readonly Regex _periodBackRegex = new Regex(@"^-(?<periods>\d+?)(?<period>d|w|m|y)");

        public enum CurveDateType { Today, Latest, ExactDate, PeriodsBack, Next }

        public static string FormatCurveDate(DateTime exactDate)
        {
            return exactDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks if a string is a valid input for the Curve Date param (for the GetCloses query).
        /// </summary>
        /// <param name="str">The candidate string that could be a curve date.</param>
        /// <returns>Whether string is valid input for Curve Date.</returns>
        public static bool IsValidCurveDate(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return true;
            }

            string trimmed = str.Trim();
            if (!DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                && !trimmed.Equals("today", StringComparison.OrdinalIgnoreCase)
                && !trimmed.Equals("latest", StringComparison.OrdinalIgnoreCase)
                && !_periodBackRegex.IsMatch(trimmed))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the proper curve date-string and appropriate meaning for the date given.
        /// Note that period back string values like "-1d" are converted to exact dates,
        /// which may be a problem as a string value for the time series date columns
        /// (when format doesn't match cell style for e.g. dd/mm/yyyy).
        /// </summary>
        /// <param name="inputDate">Date input</param>
        /// <param name="timeZone">Needed to get today's date for e.g. product date setting "1d".</param>
        public static (string Date, CurveDateType InterpretedDate) GetCurveDate(string inputDate, TimeZoneDisplay timeZone)
        {
            if (string.IsNullOrEmpty(inputDate) || inputDate.Equals("today", StringComparison.OrdinalIgnoreCase))
            {
                return (inputDate, CurveDateType.Today);
            }

            if (inputDate.Equals("latest", StringComparison.OrdinalIgnoreCase))
            {
                return (inputDate, CurveDateType.Latest);
            }

            if (DateTime.TryParse(inputDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                || (timeZone == TimeZoneDisplay.Publisher))
            {
                return (inputDate, CurveDateType.ExactDate);
            }

            // If it wasn't within the Date types supported, fall back to the input string, treated as Latest or Today
            if (!TryCalculateCurveDate(inputDate, timeZone, out DateTime curveDate))
            {
                var curveDateType = string.Equals(inputDate, "Latest", StringComparison.OrdinalIgnoreCase)
                    ? CurveDateType.Latest
                    : CurveDateType.Today;
                return (inputDate, curveDateType);
            }
            curveDate = SkipWeekends(curveDate);

            return (CellReferenceDate.FormatDate(curveDate), CurveDateType.PeriodsBack);
        }

        /// <summary>
        /// Converts the curve date from a cell to a string suitable for query parameters.
        /// Excludes values that are irrelevant on the server side.
        /// </summary>
        /// <param name = "symbol">The symbol relating to the column.</param>
        /// <param name="curveDate">The date to convert.</param>
        /// <param name="timeZone">The current timezone setting.</param>
        /// <returns>The normalized date that can be sent to the server.</returns>
        public static string ToServerParam(string symbol, ICurveDate curveDate, TimeZoneDisplay timeZone)
        {
            if (!string.IsNullOrEmpty(curveDate.DateString))
            {
                var (date, type) = GetCurveDate(curveDate.DateString, timeZone);
                return type switch
                {
                    // For the "Today", we want to request the server a null date
                    CurveDateType.Today => null,
                    CurveDateType.Latest => !ForwardCurveHelpers.IsDataVeldeliaRoot(symbol) ? "latest" : null,
                    _ => date
                };
            }

            return null;
        }

        private static DateTime SkipWeekends(DateTime date)
        {
            switch (date.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return date.AddDays(-2);

                case DayOfWeek.Saturday:
                    return date.AddDays(-1);
            }
            return date;
        }

        /// <summary>
        /// Attempts to parse the specified string for the "Periods Back" syntax.
        /// </summary>
        /// <param name="str">The string to try to parse.</param>
        /// <param name="result">The result of the parsing.</param>
        /// <returns>True if the string was successfully parsed for the periods back syntax, otherwise false.</returns>
        public static bool TryParsePeriodsBack(string str, out DateBack result)
        {
            if (str == null)
            {
                result = null;
                return false;
            }

            Match regx = _periodBackRegex.Match(str);
            if (regx.Success)
            {
                string period = regx.Groups["period"].Value.Trim();
                DateBack.Period period_enum;
                switch (period)
                {
                    case "d":
                        period_enum = DateBack.Period.Day;
                        break;
                    case "w":
                        period_enum = DateBack.Period.Week;
                        break;
                    case "m":
                        period_enum = DateBack.Period.Month;
                        break;
                    case "y":
                        period_enum = DateBack.Period.Year;
                        break;
                    default:
                        throw new NotImplementedException();
                }
                int periods = Int32.Parse(regx.Groups["periods"].Value);
                result = new DateBack(periods, period_enum);
            }
            else
            {
                result = null;
            }
            return regx.Success;
        }

        /// <summary>
        /// Determines if the string is in the period back format, and if so it attempts to parse it.
        /// </summary>
        /// <param name="inputDate">The string to parse.</param>
        /// <param name="timeZone">The client timezone to use when creating the calculated date for the query.</param>
        /// <param name="result">The curve date output</param>
        /// <returns>True if string fits the format exact, otherwise false</returns>
        public static bool TryCalculateCurveDate(string inputDate, TimeZoneDisplay timeZone, out DateTime result)
        {
            DateTime today;
            if (timeZone == TimeZoneDisplay.Local)
            {
                today = DateTime.Now;
            }
            else if (timeZone == TimeZoneDisplay.UTC)
            {
                today = DateTime.UtcNow;
            }
            else
            {
                result = DateTime.MinValue;
                return false;
            }

            Match regx = _periodBackRegex.Match(inputDate);
            if (!regx.Success)
            {
                result = DateTime.MinValue;
                return false;
            }

            switch (regx.Groups["period"].Value)
            {
                case "d":
                    (bool someresult, DateTime someresult2) = (true, today.AddDays(-Int32.Parse(regx.Groups["periods"].Value)));
                    (bool calculated, DateTime calculatedDate) = (someresult, someresult2);
                    result = calculatedDate;
                    return calculated;
                case "w":
                    result = today.AddDays(-7 * Int32.Parse(regx.Groups["periods"].Value));
                    return true;
                case "m":
                    (bool someresult3, DateTime someresult4) = (true, today.AddMonths(-Int32.Parse(regx.Groups["periods"].Value)));
                    (bool calculated2, DateTime calculatedDate2) = (someresult3, someresult4);
                    result = calculatedDate2;

                    return calculated2;
                case "y":
                    (bool someresult5, DateTime someresult6) = (true, today.AddYears(-Int32.Parse(regx.Groups["periods"].Value)));
                    (bool calculated3, DateTime calculatedDate3) = (someresult5, someresult6);
                    result = calculatedDate3;
                    return calculated3;
                default:
                    (bool someresult7, DateTime someresult8) = (false, DateTime.MinValue);
                    (bool calculated4, DateTime calculatedDate4) = (someresult7, someresult8);
                    result = calculatedDate4;
                    return calculated4;
            }
        }

        public static WithValue ToTableDate(ICurveDate date)
        {
            return (date) switch
            {
                ExactDate exact => StringValue.From(exact.Date.ToString("yyyy-MM-dd")),
                CellReferenceDate cell => new PrimitiveValue<string>(cell.Address),
                _ => StringValue.Empty
            };
        }
    }
}
