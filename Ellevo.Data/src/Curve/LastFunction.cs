/*
 * A roll-rule node that pairs a contract period with an inner rule; it is visited through
 * VisitLast and compares by period and by a recursive comparison of its inner rule.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.Curve
{
    public class LastFunction : RollRule, IEquatable<LastFunction>
    {
        /// <summary>
        /// Print names used by ToString. Only these five periods have one, so ToString throws
        /// KeyNotFoundException for any other period, even though the constructor accepts it.
        /// </summary>
        private static readonly Dictionary<ContractPeriod, string> _names = new Dictionary<ContractPeriod, string>
        {
            { ContractPeriod.Week, "week_end" },
            { ContractPeriod.Month, "month_end" },
            { ContractPeriod.Quarter, "quarter_end" },
            { ContractPeriod.Season, "season_end" },
            { ContractPeriod.Year, "year_end" }
        };

        public readonly ContractPeriod Period;
        public readonly RollRule Input;

        public LastFunction(ContractPeriod period, RollRule input)
        {
            ExceptionHelpers.ThrowIfNull(input, "input");

            Period = period;
            Input = input;
        }

        public override T Accept<T>(RollRuleVisitor<T> visitor)
        {
            return visitor.VisitLast(this);
        }

        public bool Equals(LastFunction other)
        {
            return other != null && Period == other.Period && Input.Equals(other.Input);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LastFunction);
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Period, Input);
        }

        /// <summary>
        /// E.g. Month over an Input inner rule prints "month_end"; when the inner rule's text is
        /// non-empty, that text comes first, followed by " | month_end".
        /// </summary>
        public override string ToString()
        {
            string inputString = Input.ToString();
            string lastString = _names[Period];
            return inputString.Length > 0 ? string.Format("{0} | {1}", inputString, lastString) : lastString;
        }
    }
}
