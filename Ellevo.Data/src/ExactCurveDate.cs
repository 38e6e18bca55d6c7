/*
 * Represents a curve date as a fixed calendar date. Match and As always call the exact-date
 * callback and never the relative one, so callers can branch on the kind of date without type
 * checks. Equality and hashing use the full DateTime, time of day included, while ToString prints
 * only the short-date pattern of the given culture. Two unequal values can therefore print the
 * same text.
 */
using System;
using System.Globalization;

namespace Ellevo.Data
{
    public sealed class ExactCurveDate : CurveDate
    {
        public ExactCurveDate(DateTime dt)
        {
            Date = dt;
        }

        public DateTime Date { get; private set; }

        public T Match<T>(Func<DateTime, T> exactDate, Func<int, RelativeCurveDateType, T> relativeDate)
        {
            return exactDate(Date);
        }

        public T As<T>(Func<ExactCurveDate, T> exactDate, Func<RelativeCurveDate, T> relativeDate)
        {
            return exactDate(this);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ExactCurveDate);
        }

        public bool Equals(ExactCurveDate other)
        {
            return other != null &&
                   Date == other.Date;
        }

        public override int GetHashCode()
        {
            return Date.GetHashCode();
        }

        public override string ToString()
        {
            return ToString(CultureInfo.CurrentCulture);
        }

        public string ToString(CultureInfo cultureInfo)
        {
            return Date.ToString("d", cultureInfo);
        }

        public static bool TryParse(string s, CultureInfo cultureInfo, out ExactCurveDate curveDate)
        {
            // Parses with the supplied culture and no extra styles. Text written by ToString under
            // one culture may parse differently, or not at all, under another culture whose day
            // and month order differs.
            if (DateTime.TryParse(s, cultureInfo, DateTimeStyles.None, out var dt))
            {
                curveDate = new ExactCurveDate(dt);
                return true;
            }

            curveDate = null;
            return false;
        }
    }
}
