using System;

namespace QuadeRex
{
    /// <summary>
    /// Compares doubles, taking values closer than epsilon as equal.
    /// </summary>
    public static class EpsilonCompare
    {
        public const double DefaultEpsilon = 1e-9;

        public static int Compare( double x, double y, double epsilon = DefaultEpsilon )
        {
            return Math.Abs( x - y ) <= epsilon ? 0 : x.CompareTo( y );
        }

        /// <summary>
        /// Null when either value is null.
        /// </summary>
        public static int? Compare( double? x, double? y, double epsilon = DefaultEpsilon )
        {
            return x.HasValue && y.HasValue ? Compare( x.Value, y.Value, epsilon ) : null;
        }

        public static bool Equals( double x, double y, double epsilon = DefaultEpsilon )
        {
            return Compare( x, y, epsilon ) == 0;
        }

        /// <summary>
        /// Two nulls are equal; a null and a value are not.
        /// </summary>
        public static bool Equals( double? x, double? y, double epsilon = DefaultEpsilon )
        {
            return x.HasValue ? y.HasValue && Equals( x.Value, y.Value, epsilon ) : !y.HasValue;
        }
    }
}
