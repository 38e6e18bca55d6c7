using System;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Value type of a <see cref="CustomField"/>; strings are kept apart from the other values in
    /// <see cref="FieldValues"/>.
    /// </summary>
    public enum CustomFieldType
    {
        String = 0,
        Double,
        Decimal,
        Int,
        DateTime,
        Time,
        /// <summary>A close price the caller asks for under a field name of its own.</summary>
        Close,
        /// <summary>A date the caller keeps for itself, such as a curve's effective date.</summary>
        InternalValue
    }

    public static class CustomFieldTypeExtensions
    {
        /// <summary>
        /// The CLR type a field of this type is read as.
        /// </summary>
        public static Type AsType(this CustomFieldType type)
        {
            switch (type)
            {
                case CustomFieldType.String: return typeof(string);
                case CustomFieldType.Double:
                case CustomFieldType.Decimal:
                case CustomFieldType.Close: return typeof(double?);
                case CustomFieldType.Int: return typeof(int?);
                case CustomFieldType.DateTime:
                case CustomFieldType.InternalValue: return typeof(DateTime?);
                case CustomFieldType.Time: return typeof(TimeOfDay?);
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
