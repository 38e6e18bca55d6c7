using QuadeRex.Diagnostics;
using System;

namespace QuadeRex
{
    /// <summary>Contains additional mathematical functions not included in System.Math.</summary>
    public static class MathEx
    {
        /// <summary>Computes m modulo n; n must be a positive number.</summary>
        public static int Mod(int m, int n)
        {
            int r = m % n;
            return r < 0 ? r + n : r;
        }

        /// <summary>Calculates the absolute value.</summary>
        public static double? Abs(double? x)
        {
            if (!x.HasValue) return null;
            return Math.Abs(x.Value);
        }

        /// <summary>Calculates the square root of the specified value.</summary>
        public static double? Sqrt(double? x)
        {
            if (!x.HasValue) return null;
            return Math.Sqrt(x.Value);
        }

        /// <summary>Calculates the sign, +1, -1, or 0, of the specified value.</summary>
        public static double? Sign(double? x)
        {
            if (!x.HasValue) return null;
            return Math.Sign(x.Value);
        }

        /// <summary>
        /// Calculates the logarithm of the specified value and returns null if the value is zero,
        /// NaN, or otherwise incalculable.
        /// </summary>
        public static double? SafeLog(double? x)
        {
            if (x == 0) return null;
            if (x.HasValue && double.IsNaN(x.Value)) return null;
            if (!x.HasValue) return null;
            return Math.Log(x.Value);
        }

        /// <summary>
        /// Divides 'x' by 'y' and returns the result.  If 'y' is zero, then 'valueIfZero' is
        /// returned.
        /// </summary>
        public static double? SafeDiv(double? x, double? y, double? valueIfZero)
        {
            if (y != null && y == 0) return valueIfZero;
            double? a = x, b = y;
            if (a == null || b == null) return null;
            return a.Value / b.Value;
        }

        /// <summary>
        /// Compares 'x' to 'y' and returns the smaller number.  If either number is null, then
        /// the other number is returned (even if it is null as well).
        /// </summary>
        public static double? Min(double? x, double? y)
        {
            if (x.HasValue && y.HasValue) return Math.Min(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>Returns the smaller of three values.</summary>
        public static int Min(int x, int y, int z)
        {
            if (y < x) x = y;
            if (z < x) x = z;
            return x;
        }

        /// <summary>
        /// Compares 'd1' to 'd2' and 'd3' and returns the smallest nonNull value.  If all
        /// values are null, then null is returned.  If only one number is nonNull, then that
        /// number is returned.
        /// </summary>
        public static double? Min(double? d1, double? d2, double? d3)
        {
            double? min = Min(d1, d2);
            min = Min(min, d3);
            return min;
        }

        /// <summary>
        /// Compares 'd1' to 'd2', and 'd3', and 'd4' and returns the smallest nonNull value.  If
        /// all values are null, then null is returned.  If only one number is nonNull, then that
        /// number is returned.
        /// </summary>
        public static double? Min(double? d1, double? d2, double? d3, double? d4)
        {
            double? min = Min(d1, d2);
            min = Min(min, d3);
            min = Min(min, d4);
            return min;
        }

        /// <summary>Returns the smaller value of two non-null DateTime values.</summary>
        public static DateTime Min(DateTime x, DateTime y)
        {
            return (x < y) ? x : y;
        }

        /// <summary>
        /// Returns the smaller value of two nullable DateTime values.  If either value is null then
        /// the other value is returned.  If both values are null then null is returned.
        /// </summary>
        public static DateTime? Min(DateTime? x, DateTime? y)
        {
            if (x.HasValue && y.HasValue) return Min(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>
        /// Compares 'x' to 'y' and returns the larger number.  If either number is null, then
        /// the other number is returned (even if it is null as well).
        /// </summary>
        public static double? Max(double? x, double? y)
        {
            if (x.HasValue && y.HasValue) return Math.Max(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>
        /// Compares 'd1' to 'd2' and 'd3' and returns the largest nonNull value.  If all values
        /// are null, then null is returned.  If only one number is nonNull, then that number is
        /// returned.
        /// </summary>
        public static double? Max(double? d1, double? d2, double? d3)
        {
            double? max = Max(d1, d2);
            max = Max(max, d3);
            return max;
        }

        /// <summary>
        /// Compares 'd1' to 'd2', and 'd3', and 'd4' and returns the largest nonNull value.  If
        /// all values are null, then null is returned.  If only one number is nonNull, then
        /// that number is returned.
        /// </summary>
        public static double? Max(double? d1, double? d2, double? d3, double? d4)
        {
            double? max = Max(d1, d2);
            max = Max(max, d3);
            max = Max(max, d4);
            return max;
        }

        /// <summary>Returns the smaller value of two nullable long values.</summary>
        public static long? Min(long? x, long? y)
        {
            if (x.HasValue && y.HasValue) return Math.Min(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>Returns the larger value of two nullable long values.</summary>
        public static long? Max(long? x, long? y)
        {
            if (x.HasValue && y.HasValue) return Math.Max(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>Returns the smaller value of two nullable int values.</summary>
        public static int? Min(int? x, int? y)
        {
            if (x.HasValue && y.HasValue) return Math.Min(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>Returns the larger value of two nullable int values.</summary>
        public static int? Max(int? x, int? y)
        {
            if (x.HasValue && y.HasValue) return Math.Max(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>Returns the larger value of two non-null DateTime values.</summary>
        public static DateTime Max(DateTime x, DateTime y)
        {
            return (x > y) ? x : y;
        }

        /// <summary>
        /// Returns the larger value of two nullable DateTime values.  If either value is null
        /// then the other value is returned.  If both values are null then null is returned.
        /// </summary>
        public static DateTime? Max(DateTime? x, DateTime? y)
        {
            if (x.HasValue && y.HasValue) return Max(x.Value, y.Value);
            return x ?? y;
        }

        /// <summary>Returns the maximum value of three DateTimes.</summary>
        public static DateTime Max(DateTime a, DateTime b, DateTime c)
        {
            DateTime z = (a > b) ? a : b;
            return (z > c) ? z : c;
        }

        /// <summary>Returns the minimum value of three DateTimes.</summary>
        public static DateTime Min(DateTime a, DateTime b, DateTime c)
        {
            DateTime z = (a < b) ? a : b;
            return (z < c) ? z : c;
        }

        /// <summary>Returns the maximum value of three numbers.</summary>
        public static int Max(int x, int y, int z)
        {
            if (y > x) x = y;
            if (z > x) x = z;
            return x;
        }

        /// <summary>Returns the maximum value of three numbers.</summary>
        public static uint Max(uint x, uint y, uint z)
        {
            if (y > x) x = y;
            if (z > x) x = z;
            return x;
        }

        /// <summary>Returns the maximum value of three numbers.</summary>
        public static long Max(long x, long y, long z)
        {
            if (y > x) x = y;
            if (z > x) x = z;
            return x;
        }

        /// <summary>Returns the maximum value of three numbers.</summary>
        public static ulong Max(ulong x, ulong y, ulong z)
        {
            if (y > x) x = y;
            if (z > x) x = z;
            return x;
        }

        /// <summary>Returns the maximum value of three numbers.</summary>
        public static float Max(float x, float y, float z)
        {
            if (y > x) x = y;
            if (z > x) x = z;
            return x;
        }

        /// <summary>Returns the maximum value of three numbers.</summary>
        public static double Max(double x, double y, double z)
        {
            if (y > x) x = y;
            if (z > x) x = z;
            return x;
        }

        /// <summary>
        /// If the specified value is NaN then null is returned, otherwise that value is returned.
        /// </summary>
        public static double? NullIfNaN(this double value)
        {
            return double.IsNaN(value) ? null : (double?)value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static byte Bracket(byte min, byte value, byte max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static sbyte Bracket(sbyte min, sbyte value, sbyte max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static short Bracket(short min, short value, short max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static ushort Bracket(ushort min, ushort value, ushort max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static int Bracket(int min, int value, int max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static uint Bracket(uint min, uint value, uint max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static long Bracket(long min, long value, long max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static ulong Bracket(ulong min, ulong value, ulong max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static float Bracket(float min, float value, float max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static double Bracket(double min, double value, double max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Returns 'value' bracketed within the range given by 'min' and 'max'.  If 'min' is
        /// greater than 'max' then an ArgumentException is thrown. If 'value' is within the
        /// specified range, then it is returned, otherwise either 'min' or 'max' is returned,
        /// whichever is closer to 'value'.
        /// </summary>
        public static decimal Bracket(decimal min, decimal value, decimal max)
        {
            if (min > max) ExceptionHelpers.ThrowArgument("'min' value must be less than 'max'.");
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        // These are used for niche cases where performance is critical, and doing the division+remainder
        // separately is expensive (with `idiv` instructions).

        /// <summary>Fused division + remainder.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static int DivRem(int dividend, int divisor, out int remainder)
        {
            int quotient = dividend / divisor;
            remainder = dividend - quotient * divisor;
            return quotient;
        }

        /// <summary>Fused division + remainder.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static (int Quotient, int Remainder) DivRem(int dividend, int divisor)
        {
            int quotient = dividend / divisor;
            return (quotient, dividend - quotient * divisor);
        }


        /// <summary>Fused division + remainder.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static long DivRem(long dividend, long divisor, out long remainder)
        {
            long quotient = dividend / divisor;
            remainder = dividend - quotient * divisor;
            return quotient;
        }

        /// <summary>Fused division + remainder.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static (long Quotient, long Remainder) DivRem(long dividend, long divisor)
        {
            long quotient = dividend / divisor;
            return (quotient, dividend - quotient * divisor);
        }
    }
}
