/*
 * Represents a curve node period as an immutable pair of a period type and a non-negative offset.
 * The public constructor rejects the Automatic type, so Automatic is obtained through the static
 * Automatic field. Instances compare by value through Equals, the == and != operators and
 * GetHashCode, so two separately built periods with the same type and offset match each other and
 * work as the same hash key. A static default list of 186 periods is built once, when the type is
 * initialized, from GetDefaultPeriods. GetPeriodOffsetRange and the per-type properties describe
 * wider offset spans for several types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ellevo.Data.Curve
{
    [Serializable]
    public class CurveNodePeriod : IEquatable<CurveNodePeriod>
    {
        /// <summary>
        /// Declared before the default-period fields so it is already set when GetDefaultPeriods
        /// yields it; static initializers run in textual order, and moving this field below them
        /// would put null into the default list.
        /// </summary>
        public static readonly CurveNodePeriod Automatic = new CurveNodePeriod();

        public readonly CurveNodePeriodType Type;

        public readonly int Offset;

        /// <summary>
        /// Used for the Automatic field, since the public constructor refuses this type; the offset
        /// is always 0 here.
        /// </summary>
        private CurveNodePeriod()
        {
            Type = CurveNodePeriodType.Automatic;
            Offset = 0;
        }

        public CurveNodePeriod(CurveNodePeriodType type, int offset)
        {
            // Automatic carries no offset, so it comes from the static field. Only negative
            // offsets are rejected here; no upper limit per type is enforced.
            if (type == CurveNodePeriodType.Automatic)
                throw new ArgumentException("Cannot create automatic period with offset.", "type");
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");

            Type = type;
            Offset = offset;
        }

        /// <summary>
        /// Builds a display label. Automatic gives "Automatic". Offset 0 gives "Balance of the "
        /// plus the lower-cased type, e.g. Month, 0 gives "Balance of the month". Other offsets
        /// give the type and the number, e.g. GasYear, 2 gives "Gas year 2", because GasYear is
        /// renamed before formatting.
        /// </summary>
        public override string ToString()
        {
            if (Type == CurveNodePeriodType.Automatic)
                return "Automatic";

            string type = Type == CurveNodePeriodType.GasYear ? "Gas year" : Type.ToString();
            return Offset == 0 ? "Balance of the " + type.ToLower(CultureInfo.InvariantCulture) : type + " " + Offset;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CurveNodePeriod);
        }

        public bool Equals(CurveNodePeriod other)
        {
            // The cast to object makes the null test use reference equality instead of the
            // overloaded == operator, which calls Equals and would recurse.
            return (object)other != null && Type == other.Type && Offset == other.Offset;
        }

        public override int GetHashCode()
        {
            // Equal periods share both type and offset, so the XOR gives them the same hash, as
            // Equals requires.
            return Offset ^ Type.GetHashCode();
        }

        public static bool operator ==(CurveNodePeriod x1, CurveNodePeriod x2)
        {
            // When x1 is null, the result is true only if x2 is also null; otherwise Equals
            // decides, and it returns false for a null x2.
            return x1?.Equals(x2) ?? (object)x2 == null;
        }

        public static bool operator !=(CurveNodePeriod x1, CurveNodePeriod x2)
        {
            return !(x1?.Equals(x2) ?? (object)x2 == null);
        }

        /// <summary>
        /// Returns the same list instance on every call, holding the periods in the order
        /// GetDefaultPeriods yields them.
        /// </summary>
        public static IEnumerable<CurveNodePeriod> DefaultPeriods
        {
            get { return _defaultPeriods; }
        }

        private static readonly List<CurveNodePeriod> _defaultPeriods = GetDefaultPeriods().ToList();
        /// <summary>
        /// Built from _defaultPeriods, so it must stay declared after that field; lookups in it
        /// rely on the value-based Equals and GetHashCode above.
        /// </summary>
        private static readonly HashSet<CurveNodePeriod> _validPeriods = new HashSet<CurveNodePeriod>(_defaultPeriods);

        /// <summary>
        /// Yields Automatic first, then each type in a fixed order: workdays 1–23, days 1–31, one
        /// weekend, weeks 0–4, months 0–60, quarters 0–22, seasons 0–11, years, summers and winters
        /// 0–5, cycles 1–5 and gas years 0–5, 186 periods in all.
        /// </summary>
        private static IEnumerable<CurveNodePeriod> GetDefaultPeriods()
        {
            yield return Automatic;
            for (var i = 1; i <= 23; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Workday, i);
            for (var i = 1; i <= 31; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Day, i);
            yield return new CurveNodePeriod(CurveNodePeriodType.Weekend, 1);
            for (var i = 0; i <= 4; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Week, i);
            for (var i = 0; i <= 60; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Month, i);
            for (var i = 0; i <= 22; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Quarter, i);
            for (var i = 0; i <= 11; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Season, i);
            for (var i = 0; i <= 5; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Year, i);
            for (var i = 0; i <= 5; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Summer, i);
            for (var i = 0; i <= 5; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Winter, i);
            for (var i = 1; i <= 5; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.Cycle, i);
            for (var i = 0; i <= 5; i++)
                yield return new CurveNodePeriod(CurveNodePeriodType.GasYear, i);
        }

        /// <summary>
        /// Returns a (low, high) pair of offsets for the type. For several types the default list
        /// stops earlier, e.g. Month reaches 60 there while this pair is (0, 120).
        /// </summary>
        public static Tuple<int, int> GetPeriodOffsetRange(CurveNodePeriodType type)
        {
            switch (type)
            {
                case CurveNodePeriodType.Workday:
                    return Tuple.Create(1, 23);
                case CurveNodePeriodType.Day:
                    return Tuple.Create(1, 31);
                case CurveNodePeriodType.Week:
                    return Tuple.Create(0, 8);
                case CurveNodePeriodType.Month:
                    return Tuple.Create(0, 120);
                case CurveNodePeriodType.Quarter:
                    return Tuple.Create(0, 23);
                case CurveNodePeriodType.Season:
                    return Tuple.Create(0, 12);
                case CurveNodePeriodType.Year:
                case CurveNodePeriodType.Summer:
                case CurveNodePeriodType.Winter:
                case CurveNodePeriodType.GasYear:
                    return Tuple.Create(0, 11);
                case CurveNodePeriodType.Cycle:
                    return Tuple.Create(1, 48);
                default:
                    return Tuple.Create(0, 0); //Automatic, Weekend don't have constraints
            }
        }

        /// <summary>
        /// This and the following properties build new instances lazily on each enumeration.
        /// Enumerable.Range takes a start and a count, so Workdays yields offsets 1 through 23,
        /// Weeks yields 0 through 7, and Months yields 0 through 119.
        /// </summary>
        public static IEnumerable<CurveNodePeriod> Workdays
        {
            get { return Enumerable.Range(1, 23).Select(x => new CurveNodePeriod(CurveNodePeriodType.Workday, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Days
        {
            get { return Enumerable.Range(1, 31).Select(x => new CurveNodePeriod(CurveNodePeriodType.Day, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Weekends
        {
            // Yields Weekend 1 to 3, while the default list holds only Weekend 1.
            get { return Enumerable.Range(1, 3).Select(x => new CurveNodePeriod(CurveNodePeriodType.Weekend, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Weeks
        {
            get { return Enumerable.Range(0, 8).Select(x => new CurveNodePeriod(CurveNodePeriodType.Week, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Months
        {
            get { return Enumerable.Range(0, 120).Select(x => new CurveNodePeriod(CurveNodePeriodType.Month, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Quarters
        {
            get { return Enumerable.Range(0, 23).Select(x => new CurveNodePeriod(CurveNodePeriodType.Quarter, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Seasons
        {
            get { return Enumerable.Range(0, 12).Select(x => new CurveNodePeriod(CurveNodePeriodType.Season, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Years
        {
            get { return Enumerable.Range(0, 11).Select(x => new CurveNodePeriod(CurveNodePeriodType.Year, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Summers
        {
            get { return Enumerable.Range(0, 11).Select(x => new CurveNodePeriod(CurveNodePeriodType.Summer, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Winters
        {
            get { return Enumerable.Range(0, 11).Select(x => new CurveNodePeriod(CurveNodePeriodType.Winter, x)); }
        }

        public static IEnumerable<CurveNodePeriod> Cycles
        {
            // Yields Cycle 1 through 48, while the default list stops at Cycle 5.
            get { return Enumerable.Range(1, 48).Select(x => new CurveNodePeriod(CurveNodePeriodType.Cycle, x)); }
        }

        public static IEnumerable<CurveNodePeriod> GasYears
        {
            get { return Enumerable.Range(0, 11).Select(x => new CurveNodePeriod(CurveNodePeriodType.GasYear, x)); }
        }
    }
}
