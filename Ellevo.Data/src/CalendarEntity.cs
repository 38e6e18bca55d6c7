using System;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    /// <summary>
    /// Identifies a holiday or recurring calendar.
    /// </summary>
    [Serializable]
    [XSerializable("Calendar")]
    public class CalendarEntity : SymbolEntity, IEquatable<CalendarEntity>
    {
        protected internal const string TypeAttributeName = "Type";

        /// <summary>
        /// Initializes an instance of the <see cref="CalendarEntity"/> class.
        /// </summary>
        public CalendarEntity(string calendarSymbol, CalendarType calendarType)
        {
            ExceptionHelpers.ThrowIfNull(calendarSymbol, nameof(calendarSymbol));

            Symbol       = calendarSymbol;
            Type         = calendarType;
        }

        /// <summary>
        /// The symbolic name of the calendar.
        /// </summary>
        public string Symbol { get; }

        /// <summary>
        /// The type of the calendar.
        /// </summary>
        public CalendarType Type { get; }

        /// <inheritdoc/>
        public override string Expression => Symbol;

        /// <summary>
        /// Tests two <see cref="CalendarEntity"/> values for content equality.
        /// </summary>
        /// <param name="x">The first <see cref="CalendarEntity"/> to compare.</param>
        /// <param name="y">The second <see cref="CalendarEntity"/> to compare.</param>
        /// <returns><see langword="true"/> if the <paramref name="x"/> and <paramref name="y"/> have the same content; otherwise,
        /// <see langword="false"/>.</returns>
        public static bool operator ==(CalendarEntity? x, CalendarEntity? y)
            => x?.Equals(y) ?? (y is null);

        /// <summary>
        /// Tests two <see cref="CalendarEntity"/> values for content inequality.
        /// </summary>
        /// <param name="x">The first <see cref="CalendarEntity"/> to compare.</param>
        /// <param name="y">The second <see cref="CalendarEntity"/> to compare.</param>
        /// <returns><see langword="true"/> if the <paramref name="x"/> and <paramref name="y"/> have different content; otherwise,
        /// <see langword="false"/>.</returns>
        public static bool operator !=(CalendarEntity? x, CalendarEntity? y)
            => !(x?.Equals(y) ?? (y is null));

        public static CalendarEntity? XDeserialize(XElement element)
        {
            string? symbol = XmlHelper.GetAttributeAsString(element, nameof(Symbol));
            if (symbol == null)
                return null;

            CalendarType? type = XmlHelper.GetAttributeAsEnum<CalendarType>(element, TypeAttributeName);
            return new CalendarEntity(symbol, type.GetValueOrDefault());
        }

        public override SymbolEntity Clone() => new CalendarEntity(Expression, Type);

        public override SymbolEntity ReplaceExpression(string expression)
        {
            ExceptionHelpers.ThrowIfNull(expression, nameof(expression));

            return new CalendarEntity(expression, Type);
        }

        public override bool Equals(object? obj) => Equals(obj as CalendarEntity);

        public bool Equals(CalendarEntity? other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other is null)
                return false;

            return 
                string.Equals(Symbol, other.Symbol) &&
                Type == other.Type;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode() => HashCodeUtils.Combine(Symbol, Type);

        /// <inheritdoc/>
        public override string ToString() => $"{Type} Calendar: {Symbol}";

        protected virtual void XSerialize(XElement? element)
        {
            if (element != null)
            {
                XmlHelper.AddAttribute(element, nameof(Symbol), Symbol);
                XmlHelper.AddAttribute(element, TypeAttributeName, Type);
            }
        }
    }
}
