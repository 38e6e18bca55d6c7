/*
 * Holds a set of relative date offsets, with at most one period count per unit (days, weeks,
 * months, years) and an optional field name, and converts it to and from text. Instances are
 * immutable and built only through the private constructor. That constructor folds a sequence of
 * RelativeCurveDate values into the four counts. Apply, Rename and FromCurveDate derive new
 * instances by feeding it, and Offsets exposes only the units with positive counts. TryParse reads
 * comma-space separated offsets with an optional colon and field name, the same separators
 * ToString writes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    public sealed class CurveOffsets : System.IEquatable<CurveOffsets>
    {
        private const char __fieldNameSeparator = ':';

        private CurveOffsets(string fieldName, IEnumerable<RelativeCurveDate> offsets)
        {
            FieldName = fieldName;

            // If a unit appears more than once, the later entry overwrites the earlier one, so the
            // last value wins. Types not listed below are ignored.
            foreach (var offset in offsets)
                switch (offset.Type)
                {
                    case RelativeCurveDateType.Days:
                        Days = offset.Periods;
                        break;
                    case RelativeCurveDateType.Weeks:
                        Weeks = offset.Periods;
                        break;
                    case RelativeCurveDateType.Months:
                        Months = offset.Periods;
                        break;
                    case RelativeCurveDateType.Years:
                        Years = offset.Periods;
                        break;
                }
        }

        public int Days { get; }
        public int Weeks { get; }
        public int Months { get; }
        public int Years { get; }

        public string FieldName { get; }

        /// <summary>
        /// Gives the count for one unit by type; an enum value outside the four units throws
        /// ArgumentException.
        /// </summary>
        public int this[RelativeCurveDateType type]
        {
            get
            {
                switch (type)
                {
                    case RelativeCurveDateType.Days:
                        return Days;
                    case RelativeCurveDateType.Weeks:
                        return Weeks;
                    case RelativeCurveDateType.Months:
                        return Months;
                    case RelativeCurveDateType.Years:
                        return Years;
                    default:
                        throw new System.ArgumentException("Unknown relative curve date type.", nameof(type));
                }
            }
        }

        /// <summary>
        /// An instance counts as empty only when it has no field name and all four counts are zero.
        /// </summary>
        public bool IsEmpty => FieldName == null && Days == 0 && Weeks == 0 && Months == 0 && Years == 0;

        /// <summary>
        /// Zero and negative counts are filtered out, so an offset with Days 0, Weeks 2 yields only
        /// the weeks entry.
        /// </summary>
        public IEnumerable<RelativeCurveDate> Offsets => GetOffsets().Where(offset => offset.Periods > 0);

        public static CurveOffsets Empty { get; } = new CurveOffsets(null, EmptyEnumerable<RelativeCurveDate>.Instance);

        /// <summary>
        /// The change is appended after the source's offsets, so it replaces that unit. Example:
        /// source Days 3, Months 1 plus a change of 5 months gives Days 3, Months 5. A null source
        /// or change contributes nothing.
        /// </summary>
        public static CurveOffsets Apply(CurveOffsets source, RelativeCurveDate change) =>
            new CurveOffsets(
                source?.FieldName,
                (source?.Offsets ?? EmptyEnumerable<RelativeCurveDate>.Instance).Concat(change?.AsEnumerable() ?? EmptyEnumerable<RelativeCurveDate>.Instance));

        /// <summary>
        /// Only the positive counts carry over, because Offsets filters out the rest.
        /// </summary>
        public static CurveOffsets Rename(CurveOffsets source, string newName) => new CurveOffsets(newName, source.Offsets);

        /// <summary>
        /// A null date returns the shared Empty instance, which drops the supplied field name.
        /// </summary>
        public static CurveOffsets FromCurveDate(string fieldName, RelativeCurveDate date) =>
            date != null ? new CurveOffsets(fieldName, date.AsEnumerable()) : Empty;

        #region Parsable

        /// <summary>
        /// Shared by ToString and TryParse, so both use the same comma-space separator; a bare
        /// comma without the space does not split.
        /// </summary>
        private static readonly string[] __separator = { ", " };

        private IEnumerable<RelativeCurveDate> GetOffsets()
        {
            yield return new RelativeCurveDate(Days, RelativeCurveDateType.Days);
            yield return new RelativeCurveDate(Weeks, RelativeCurveDateType.Weeks);
            yield return new RelativeCurveDate(Months, RelativeCurveDateType.Months);
            yield return new RelativeCurveDate(Years, RelativeCurveDateType.Years);
        }

        #endregion

        #region Equality

        /// <summary>
        /// FieldName is left out of the hash, so instances that differ only in name share a hash
        /// code. This stays consistent with Equals.
        /// </summary>
        public override int GetHashCode() => HashCodeUtils.Combine(Days, Weeks, Months, Years);

        public override bool Equals(object obj) => Equals(obj as CurveOffsets);

        public bool Equals(CurveOffsets other) =>
            other != null &&
            FieldName == other.FieldName &&
            Days == other.Days &&
            Weeks == other.Weeks &&
            Months == other.Months &&
            Years == other.Years;

        #endregion

        #region ToString

        public override string ToString() => this.ToString(CultureInfo.CurrentCulture);

        /// <summary>
        /// Each offset's text loses its first character before joining. A field name is appended as
        /// a colon, a space and the name. With no positive counts and no name, the result is an
        /// empty string.
        /// </summary>
        public string ToString(CultureInfo cultureInfo) =>
            string.Join(__separator[0], Offsets.Select(offset => offset.ToString(cultureInfo).Substring(1))) +
            (FieldName == null ? string.Empty : string.Format("{0} {1}", __fieldNameSeparator, FieldName));

        #endregion

        #region TryParse

        public static bool TryParse(string s, CultureInfo cultureInfo, out CurveOffsets result)
        {
            result = null;
            if (string.IsNullOrEmpty(s)) return false;

            string fieldName = null;
            var curveDateString = s;
            // The last colon is used, so any earlier colon stays in the offset part and is handed
            // to RelativeCurveDate.TryParse. Both sides are trimmed.
            var fieldNameSeparatorIndex = s.LastIndexOf(__fieldNameSeparator);
            if (fieldNameSeparatorIndex >= 0)
            {
                fieldName = s.Substring(fieldNameSeparatorIndex + 1).Trim();
                curveDateString = s.Substring(0, fieldNameSeparatorIndex).Trim();
            }

            // Pieces are not trimmed or filtered, so empty pieces reach RelativeCurveDate.TryParse
            // as they are.
            var curveDateStrings = curveDateString.Split(__separator, System.StringSplitOptions.None); 
            var offsets = new List<RelativeCurveDate>();

            foreach (var offset in curveDateStrings)
            {
                // One unparsable piece fails the whole string and leaves result null.
                if (!RelativeCurveDate.TryParse(offset, cultureInfo, out var rcd)) return false;
                offsets.Add(rcd);
            }

            result = new CurveOffsets(fieldName, offsets);
            return true;
        }


        #endregion
    }
}
