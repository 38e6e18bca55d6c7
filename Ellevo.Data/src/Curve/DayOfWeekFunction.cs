/*
 * A roll-rule node that applies a day-of-week step, with an offset and a direction, to an inner
 * rule. Such nodes chain through Input down to an Input instance. It is visited through
 * VisitDayOfWeek and compares by value, including a recursive comparison of its inner rule.
 */
using System;
using System.Globalization;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.Curve
{
    public class DayOfWeekFunction : RollRule, IEquatable<DayOfWeekFunction>
    {
        private const int MaxOffset = 1000;

        public readonly DayOfWeek DayOfWeek;
        public readonly RollRule Input;
        public readonly int Offset;
        public readonly bool Forward;

        public DayOfWeekFunction(DayOfWeek dayOfWeek, RollRule input, int offset, bool forward)
        {
            ExceptionHelpers.ThrowIfNull(input, "input");
            // Offsets below 0 or above 1000 are rejected; the direction is carried by Forward
            // rather than by a sign.
            if (offset < 0 || offset > MaxOffset)
                throw new ArgumentOutOfRangeException("offset");

            DayOfWeek = dayOfWeek;
            Input = input;
            Offset = offset;
            Forward = forward;
        }

        public override T Accept<T>(RollRuleVisitor<T> visitor)
        {
            return visitor.VisitDayOfWeek(this);
        }

        public bool Equals(DayOfWeekFunction other)
        {
            return other != null && DayOfWeek == other.DayOfWeek && Input.Equals(other.Input) && Offset == other.Offset && Forward == other.Forward;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DayOfWeekFunction);
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(DayOfWeek, Input, Offset, Forward);
        }

        /// <summary>
        /// Formats as the lower-cased day and the offset, with "prev " in front when Forward is
        /// false, e.g. Friday, 2, backward gives "prev friday 2". Non-empty inner rule text comes
        /// first, joined by " | "; an Input inner rule adds nothing.
        /// </summary>
        public override string ToString()
        {
            string dayOfWeek = DayOfWeek.ToString().ToLowerInvariant();
            string validityFunction = Forward ? dayOfWeek : string.Format("prev {0}", dayOfWeek);
            string inputString = Input.ToString();
            string snapString = string.Format(CultureInfo.InvariantCulture, "{0} {1}", validityFunction, Offset);
            return inputString.Length > 0 ? string.Format("{0} | {1}", inputString, snapString) : snapString;
        }
    }
}
