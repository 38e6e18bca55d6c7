/*
 * Represents a curve date as a count of days, weeks, months or years. The sign is dropped on
 * construction, and the text form is "-" followed by the count and a one-letter unit. Match and As
 * always call the relative-date callback. TryParse reads the last character as the unit and
 * everything before it as the integer count. The unit table is shared by formatting and parsing,
 * so the two stay symmetric.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuadeRex;

namespace Ellevo.Data
{
    public sealed class RelativeCurveDate : CurveDate, IEquatable<RelativeCurveDate>
    {
        /// <summary>
        /// Maps each unit to the suffix used by ToString and TryParse. A type missing from this map
        /// makes ToString throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<RelativeCurveDateType, string> _types = new Dictionary<RelativeCurveDateType, string> {
            { RelativeCurveDateType.Days, "d" },
            { RelativeCurveDateType.Weeks, "w" },
            { RelativeCurveDateType.Months, "m" },
            { RelativeCurveDateType.Years, "y" }
        };

        public RelativeCurveDate(int periods, RelativeCurveDateType type)
        {
            // Storing the absolute value makes 3 and -3 produce equal objects.
            Periods = Math.Abs(periods);
            Type = type;
        }

        public int Periods { get; }

        public RelativeCurveDateType Type { get; }

        public T Match<T>(Func<DateTime, T> exactDate, Func<int, RelativeCurveDateType, T> relativeDate)
        {
            return relativeDate(Periods, Type);
        }

        public T As<T>(Func<ExactCurveDate, T> exactDate, Func<RelativeCurveDate, T> relativeDate)
        {
            return relativeDate(this);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RelativeCurveDate);
        }

        public bool Equals(RelativeCurveDate other)
        {
            return other != null &&
                   Periods == other.Periods &&
                   Type == other.Type;
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Periods, Type);
        }

        public override string ToString()
        {
            return ToString(CultureInfo.CurrentCulture);
        }

        public string ToString(CultureInfo cultureInfo)
        {
            // Example: 3 periods of Months formats as "-3m", whatever the culture.
            return string.Format(cultureInfo, "-{0}{1}", Periods, _types[Type]);
        }

        public static bool TryParse(string s, CultureInfo cultureInfo, out RelativeCurveDate curveDate)
        {
            curveDate = null;
            if (string.IsNullOrEmpty(s)) return false;

            int index = s.Length - 1;
            // NumberStyles.Any accepts a leading sign, so "-3m" gives -3, which the constructor
            // stores as 3. A string with no digits before the unit, such as "m", fails here.
            if (!int.TryParse(s.Substring(0, index), NumberStyles.Any, cultureInfo, out var periods)) return false;

            string value = s.Substring(index);
            foreach (var type in _types)
            {
                // The suffix is matched case-sensitively, so "-3M" fails and curveDate stays null.
                if (type.Value != value) continue;

                curveDate = new RelativeCurveDate(periods, type.Key);
                return true;
            }

            return false;
        }
    }
}
