/*
 * A roll-rule node that applies one of six offset functions, with a count from 0 to 1000, to an
 * inner rule. It is visited through VisitOffset and compares by function, offset and a recursive
 * comparison of its inner rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.Curve
{
    public class OffsetFunction : RollRule, IEquatable<OffsetFunction>
    {
        private const int MaxOffset = 1000;

        /// <summary>
        /// Print names used by ToString. Forward and backward steps are separate functions here,
        /// and a function missing from this table makes ToString throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<RollRuleFunction, string> _names = new Dictionary<RollRuleFunction, string>
        {
            { RollRuleFunction.Day, "day" },
            { RollRuleFunction.Business, "workday" },
            { RollRuleFunction.Month, "month" },
            { RollRuleFunction.PrevDay, "prev day" },
            { RollRuleFunction.PrevBusiness, "prev workday" },
            { RollRuleFunction.PrevMonth, "prev month" }
        };

        public readonly RollRuleFunction Function;
        public readonly RollRule Input;
        public readonly int Offset;

        public OffsetFunction(RollRuleFunction function, RollRule input, int offset)
        {
            ExceptionHelpers.ThrowIfNull(input, "input");
            // Counts below 0 or above 1000 are rejected; backward steps use the Prev functions
            // rather than a negative count.
            if (offset < 0 || offset > MaxOffset)
                throw new ArgumentOutOfRangeException("offset");

            Function = function;
            Input = input;
            Offset = offset;
        }

        public override T Accept<T>(RollRuleVisitor<T> visitor)
        {
            return visitor.VisitOffset(this);
        }

        public bool Equals(OffsetFunction other)
        {
            return other != null && Function == other.Function && Input.Equals(other.Input) && Offset == other.Offset;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OffsetFunction);
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Function, Input, Offset);
        }

        /// <summary>
        /// Formats with the invariant culture. E.g. PrevBusiness, 3 over Input gives "prev workday
        /// 3", and over a DayOfWeekFunction that prints "friday 1" it gives "friday 1 | prev
        /// workday 3".
        /// </summary>
        public override string ToString()
        {
            string inputString = Input.ToString();
            string snapString = string.Format(CultureInfo.InvariantCulture, "{0} {1}", _names[Function], Offset);
            return inputString.Length > 0 ? string.Format("{0} | {1}", inputString, snapString) : snapString;
        }
    }
}
