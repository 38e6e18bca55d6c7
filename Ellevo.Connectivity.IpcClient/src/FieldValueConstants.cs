/*
 * Holds shared FieldValue instances for the empty, reset, boolean and empty-string cases, plus
 * internal per-type markers that stand for a missing value and an invariant format provider.
 */
using System.Globalization;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    public static class FieldValueConstants
    {
        public static readonly FieldValue Empty = new FieldValue(SpecialFieldValue.Empty);
        public static readonly FieldValue Reset = new FieldValue(SpecialFieldValue.Reset);
        public static readonly FieldValue True = new FieldValue(true);
        public static readonly FieldValue False = new FieldValue(false);
        public static readonly FieldValue EmptyString = new FieldValue(string.Empty);

        /// <summary>
        /// NaN never compares equal to itself, so checking a double against this marker needs
        /// double.IsNaN rather than ==.
        /// </summary>
        internal const double DoubleNullMarker = double.NaN;
        /// <summary>
        /// Integer markers take each type's extreme value, so that value is reserved and can't be
        /// carried as ordinary data.
        /// </summary>
        internal const long PbcValueNullMarker = long.MinValue;
        internal const int IntNullMarker = int.MinValue;
        internal const long Int64NullMarker = long.MinValue;
        internal const uint UInt32NullMarker = uint.MaxValue;
        internal const short Int16NullMarker = short.MinValue;
        internal static readonly Date DateNullMarker = DateHelpers.InvalidValue;
        internal static readonly System.DateTime DateTimeNullMarker = System.DateTime.MaxValue;
        internal static readonly TimeOfDay TimeOfDayNullMarker = TimeOfDayHelpers.InvalidValue;
        internal static readonly AnnualDate AnnualDateNullMarker = AnnualDateHelpers.InvalidValue;

        internal static readonly System.IFormatProvider InvariantCultureInfo = CultureInfo.InvariantCulture;
    }
}
