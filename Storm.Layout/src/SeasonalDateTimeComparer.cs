/*
 * Treats dates as equal when month and day match, ignoring year and time, so 03/01 of two
 * different years compare equal.
 */
namespace Storm.Layout {
    using System;
    using System.Collections.Generic;

    internal class SeasonalDateTimeComparer : IEqualityComparer<DateTime> {

        private static readonly string _format = "MM/dd";

        public bool Equals(DateTime x, DateTime y) {
            return x.ToString(_format).Equals(y.ToString(_format));
        }

        public int GetHashCode(DateTime obj) {
            return obj.ToString(_format).GetHashCode();
        }
    }
}
