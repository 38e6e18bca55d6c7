/*
 * Classifies arbitrary objects by runtime type tests and by parsing their ToString text. IsNumeric
 * and IsDate return false for null, while IsReference returns true for null, since null is not a
 * ValueType.
 */
using System;

namespace Storm.Ui.VeldeliaConversion
{
    public static class Information
    {
        public static bool IsNumeric(object value)
        {
            if (value == null)
            {
                return false;
            }
            // Besides numeric types and double-parsable text, the string "true" counts as numeric
            // but "false" does not.
            return IsNumber(value)
                || double.TryParse(value.ToString(), out _)
                || bool.TryParse(value.ToString(), out var boolValue) && boolValue;
        }

        internal static bool IsNumber(object value)
        {
            if (value is double
                || value is float
                || value is long
                || value is int
                || value is short
                || value is ulong
                || value is uint
                || value is byte
                || value is sbyte
                || value is decimal)
            {
                return true;
            }
            // Enum values of any underlying type count as numbers.
            return value is Enum;
        }

        public static bool IsDate(object value)
        {
            if (value == null)
            {
                return false;
            }

            return value is DateTime
                   || DateTime.TryParse(value.ToString(), out _);
        }

        public static bool IsDBNull(object value)
        {
            return value is DBNull;
        }

        public static bool IsArray(object value)
        {
            return value is System.Array;
        }

        public static bool IsError(object value)
        {
            return value is Exception;
        }

        public static bool IsReference(object value)
        {
            // Strings and arrays give true; boxed ints, DateTime values and enum values give
            // false.
            return !(value is ValueType);
        }
    }
}
