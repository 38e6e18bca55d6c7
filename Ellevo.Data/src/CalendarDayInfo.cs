/*
 * Immutable value describing one calendar day: its date, a day type, an ordinal, and optional
 * relative text, description and delivery start and end dates. Equality checks date, type,
 * description and both delivery dates. Ordering checks date, type and description. Ordinal and
 * Relative are not used by equality, hashing or ordering.
 */
using System;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public readonly struct CalendarDayInfo(int ordinal, CalendarDayType type, Date date, string? relative = null, string? description = null, Date? deliveryStart = null, Date? deliveryEnd = null) : IEquatable<CalendarDayInfo>, IComparable<CalendarDayInfo>
    {
        public int Ordinal { get; } = ordinal;
        public CalendarDayType Type { get; } = type;
        public Date Date { get; } = date;
        public string? Description { get; } = description;
        public string? Relative { get; } = relative;
        public Date? DeliveryStart { get; } = deliveryStart;
        public Date? DeliveryEnd { get; } = deliveryEnd;

        public static bool operator ==(CalendarDayInfo x, CalendarDayInfo y) => x.Equals(in y);
        public static bool operator !=(CalendarDayInfo x, CalendarDayInfo y) => !x.Equals(in y);

        public override string ToString()
        {
            return string.IsNullOrEmpty(Description) ? Date.ToString() : $"{Date} ({Description})";
        }

        public override int GetHashCode()
        {
            // Only Date and Type are hashed. They are a subset of what Equals compares, so equal
            // days always hash alike. Days that differ only in description or delivery dates land
            // in the same bucket.
            return Date.Value ^ (int)Type;
        }

        public override bool Equals(object? obj)
        {
            return obj is CalendarDayInfo other && Equals(in other);
        }

        bool IEquatable<CalendarDayInfo>.Equals(CalendarDayInfo other) => Equals(in other);

        public bool Equals(in CalendarDayInfo other)
        {
            // Ordinal and Relative are left out, so two days that differ only in those fields
            // compare equal.
            return Date == other.Date
                && Type == other.Type
                && string.Equals(Description, other.Description)
                && DeliveryStart == other.DeliveryStart
                && DeliveryEnd == other.DeliveryEnd
                ;
        }

        public int CompareTo(in CalendarDayInfo other)
        {
            int result;

            // Days are ordered by date, then by the numeric value of the type, then by description
            // with string.CompareOrdinal, which ranks a null description before any string.
            // Delivery dates are not consulted, so days that differ only there order as 0.
            result = Date.CompareTo(other.Date);
            if (result == 0)
                result = ((int)Type).CompareTo((int)other.Type);
            if (result == 0)
                result = string.CompareOrdinal(Description, other.Description);
            
            return result;
        }

        int IComparable<CalendarDayInfo>.CompareTo(CalendarDayInfo other) => CompareTo(in other);
    }
}
