/*
 * Turns request arguments into an optional date and a curve version label.
 */
using System;
using System.Globalization;
using Ellevo.Data;

namespace Storm
{
    public static class RtdParams
    {
        public static readonly CurveVersionLabel DefaultCurveVersion = CurveVersionLabel.Final;

        /// <summary>
        /// Null, empty or whitespace-only text falls back to the final version. Anything else is
        /// trimmed and used as the label.
        /// </summary>
        public static CurveVersionLabel ParseCurveVersion(string args)
        {
            var version = args?.Trim();
            if (string.IsNullOrEmpty(version))
            {
                return DefaultCurveVersion;
            }
            
            return new CurveVersionLabel(version);
        }
        /// <summary>
        /// A number is first read as an OLE Automation date, a day count whose fraction gives the
        /// time of day. Only if that fails is the text parsed as a date with the invariant culture.
        /// Null is returned when both attempts fail.
        /// </summary>
        public static DateTime? ParseDate(string dateString)
        {
            if (double.TryParse(dateString, NumberStyles.Any, CultureInfo.InvariantCulture, out var oaDate) &&
                TryConvertOleDate(oaDate, out var conv))
                return conv;
            if (DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;
            return null;
        }

        /// <summary>
        /// Expects the form date#version, and only the first two pieces are used, so a#b#c reads
        /// version b. A null or empty argument, or one with an empty date part such as #X, returns
        /// true with no date. False means a non-empty date part did not parse; the version may
        /// already have been set by then.
        /// </summary>
        public static bool TryParseCurveDateAndVersion(string arg, out DateTime? date, out CurveVersionLabel curveVersion)
        {
            date = null;
            curveVersion = CurveVersionLabel.Final;
            if (arg == null)
                return true;
            string dateStr = string.Empty;
            if (arg.Contains("#"))
            {
                var splits = arg.Split('#');
                dateStr = splits[0];
                if (splits.Length>1)
                {
                    curveVersion = ParseCurveVersion(splits[1]);
                }
            }
            else
            {
                dateStr = arg;
            }
            if (!string.IsNullOrEmpty(dateStr))
            {
                date = ParseDate(dateStr);
                return date.HasValue;
            }
            return true;
        }

        /// <summary>
        /// FromOADate throws for values outside its range. The catch turns that into false so that
        /// ParseDate can try the text form instead.
        /// </summary>
        private static bool TryConvertOleDate(double d, out DateTime date)
        {
            try
            {
                date = DateTime.FromOADate(d);
                return true;
            }
            catch
            {
                date = DateTime.MinValue;
                return false;
            }
        }
    }
}
