/*
 * Holds a calendar name as a string parameter compared by ordinal equality; GetCalendar copies its
 * value into SymbolData.Calendar. It renders nothing into a builder and serializes as the name
 * itself.
 */
namespace Ellevo.Data
{
    using System;
    using System.Diagnostics;

    /// <summary>Modifier for defining calendar for ISO daily frequency.</summary>
    [Serializable]
    [DebuggerDisplay("Value")]
    internal class TargetCalendar : TypedParameter<string>, IEquatable<TargetCalendar>
    {
        private readonly string _calendar;

        public TargetCalendar(string calendar) => _calendar = calendar;

        public string Value => _calendar;

        public override string ToString() => _calendar;

        #region Equality

        public bool Equals(TargetCalendar other)
        {
            if (other == null)
                return false;
            return string.Equals(_calendar, other._calendar);
        }

        public override bool Equals(object obj) => Equals(obj as TargetCalendar);

        #endregion
        #region Hashing

        public override int GetHashCode() => _calendar.GetHashCode();

        #endregion


        /// <summary>
        /// Appends nothing, so GetRenderedString gives "" for a calendar parameter.
        /// </summary>
        public void RenderToString(System.Text.StringBuilder sb) { }

        public string Serialize() => _calendar;

        public static bool TryParse(string s, out TargetCalendar calendar)
        {
            calendar = null;
            // Trims both ends and rejects null or blank input, e.g. "  X1 " parses to "X1" while "
            // " returns false with a null result.
            var value = (s ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            calendar = new TargetCalendar(value);
            return true;
        }

        internal static TargetCalendar Parse(string s)
        {
            if (TryParse(s, out var calendar))
            {
                return calendar;
            }
            return null;
        }
    }
}
