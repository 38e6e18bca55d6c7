/*
 * Pairs a CalendarEntity with a display name, an optional code and an optional description.
 * Identity is the entity alone. Equality and hashing defer to CalendarEntity, which compares
 * symbol and calendar type, so Name, Code and Description never affect equality.
 */
using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public readonly struct CalendarInfo : IEquatable<CalendarInfo>
    {
        public CalendarInfo(CalendarEntity calendarSymbol, string name, string? code, string? description)
        {
            ExceptionHelpers.ThrowIfNull(calendarSymbol, nameof(calendarSymbol));
            ExceptionHelpers.ThrowIfNull(name, nameof(name));

            Symbol = calendarSymbol;
            Name = name;
            Code = code;
            Description = description;
        }

        public CalendarEntity Symbol { get; }
        /// <summary>
        /// The type is read from the entity each time rather than stored separately.
        /// </summary>
        public CalendarType Type => Symbol.Type;
        public string Name { get; }
        public string? Code { get; }
        public string? Description { get; }

        public static bool operator ==(CalendarInfo x, CalendarInfo y) => x.Equals(y);
        public static bool operator !=(CalendarInfo x, CalendarInfo y) => !x.Equals(y);

        public override string ToString()
        {
            // Any type other than Holiday is shown as 'R'. Example: a Holiday calendar named
            // "Bank" with code "B1" and no description prints "H: Bank [B1]"; adding the
            // description "Closed" gives "H: Bank [B1] (Closed)".
            char typeLetter = Type == CalendarType.Holiday ? 'H' : 'R';
            if (string.IsNullOrEmpty(Description))
                return string.IsNullOrEmpty(Code) ? $"{typeLetter}: {Name}" : $"{typeLetter}: {Name} [{Code}]";
            else
                return string.IsNullOrEmpty(Code) ? $"{typeLetter}: {Name} ({Description})" : $"{typeLetter}: {Name} [{Code}] ({Description})";
        }

        public bool Equals(CalendarInfo other)
        {
            // Uses CalendarEntity's == operator, which compares symbol and type by content rather
            // than by reference.
            return Symbol == other.Symbol;
        }

        public override bool Equals(object? obj)
        {
            return obj is CalendarInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Symbol.GetHashCode();
        }
    }
}
