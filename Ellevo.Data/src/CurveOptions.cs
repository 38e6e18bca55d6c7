/*
 * Holds the options applied when forward curves are retrieved: a settlement date (exact or
 * relative), a value type, a curve size, offsets and an optional date range. The properties have
 * private setters and are assigned only in the constructors. Equals and GetHashCode cover all five
 * values, so two option sets built from the same inputs compare equal and can serve as dictionary
 * keys. Serialize writes the set values as attributes on a caller-supplied XML element, and
 * Deserialize reads the same attribute names back and rebuilds an instance through the
 * constructors. The two methods must therefore keep matching attribute names and culture choices.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Used to modify retrieved forward curves.
    /// </summary>
    public class CurveOptions : IEquatable<CurveOptions>
    {
        /// <summary>
        /// Shared instance with no date, value type 0, no size, no offsets and no date range.
        /// </summary>
        public static CurveOptions Default { get; } = new CurveOptions(null, 0, null, null);

        public CurveOptions(CurveDate date, int valueType, int? curveSize, CurveOffsets offsets)
        {
            Date = date;
            ValueType = valueType;
            CurveSize = curveSize;
            Offsets = offsets;
            // An empty offsets object is normalized to null. Options built with empty offsets then
            // compare equal to options built with null, and Serialize writes no offsets attribute
            // for them.
            if (Offsets?.IsEmpty ?? false)
            {
                Offsets = null;
            }
        }

        /// <summary>
        /// Chains to the four-argument constructor first, so the empty-offsets normalization still
        /// runs before DateRange is set.
        /// </summary>
        public CurveOptions(CurveDate date, int valueType, int? curveSize, CurveOffsets offsets, DateRange? dateRange) : this(date, valueType, curveSize, offsets)
        {
            DateRange = dateRange;
        }

        /// <summary>
        /// If set, forward curves will be queried for the given settlement date.
        /// </summary>
        public CurveDate Date { get; private set; }

        /// <summary>
        /// How variations of your curve should be requested.
        /// </summary>
        public int ValueType { get; private set; }

        /// <summary>
        /// The requested size of your forward curve.
        /// </summary>
        public int? CurveSize { get; private set; }

        /// <summary>
        /// The offsets to be applied to your forward curves when they are requested.
        /// </summary>
        public CurveOffsets Offsets { get; private set; }

        /// <summary>
        /// Left null by the four-argument constructor, which is the one Deserialize uses when
        /// neither range attribute is present.
        /// </summary>
        public DateRange? DateRange { get; private set; }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Date, ValueType, CurveSize, Offsets, DateRange);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CurveOptions);
        }

        public bool Equals(CurveOptions other)
        {
            return other != null
                   && Equals(Date, other.Date)
                   && ValueType == other.ValueType
                   && CurveSize == other.CurveSize
                   && Equals(Offsets, other.Offsets)
                   && DateRange.Equals(other.DateRange);
        }

        /// <summary>
        /// Returns a new instance that differs only in Date; this instance is left unchanged.
        /// </summary>
        public CurveOptions GetCurveOptionsWithUpdatedDate(CurveDate newDate)
        {
            return new CurveOptions(newDate, ValueType, CurveSize, Offsets, DateRange);
        }

        #region Serialization

        private const string ExactDateAttribute = "ExactDate";
        private const string RelativeDateAttribute = "RelativeDate";
        private const string CurveValueTypeAttribute = "CurveValueType";
        private const string CurveSizeAttribute = "CurveSize";
        private const string CurveOffsetsAttribute = "CurveOffsets";
        private const string DateRangeFromAttribute = "DateRangeFrom";
        private const string DateRangeToAttribute = "DateRangeTo";

        public void Serialize(XElement element)
        {
            // As dispatches on the runtime kind of Date, so exactly one of the two date attributes
            // is written. Nothing is written when Date is null.
            Date?.As(
                exactDate => XmlHelper.AddAttribute(element, ExactDateAttribute, exactDate),
                relativeDate => XmlHelper.AddAttribute(element, RelativeDateAttribute, relativeDate)
            );

            XmlHelper.AddAttribute(element, DateRangeFromAttribute, (DateTime?)DateRange?.From);
            XmlHelper.AddAttribute(element, DateRangeToAttribute, (DateTime?)DateRange?.To);

            // A value type of 0 or below is not written, and Deserialize turns a missing attribute
            // back into 0.
            XmlHelper.AddAttributeIf(element, ValueType > 0, CurveValueTypeAttribute, ValueType);
            XmlHelper.AddAttribute(element, CurveSizeAttribute, CurveSize);

            if (Offsets != null)
            {
                // Written with the invariant culture, the same culture Deserialize passes to
                // CurveOffsets.TryParse.
                XmlHelper.AddAttribute(element, CurveOffsetsAttribute, Offsets.ToString(CultureInfo.InvariantCulture));
            }
        }

        public static CurveOptions Deserialize(XElement element)
        {
            CurveDate date = null;
            CurveOffsets offsets = null;

            var exactDate = XmlHelper.GetAttributeAsString(element, ExactDateAttribute, false);
            var relativeDate = XmlHelper.GetAttributeAsString(element, RelativeDateAttribute, false);
            var curveOffsets = XmlHelper.GetAttributeAsString(element, CurveOffsetsAttribute, false);
            var dateRangeFrom = XmlHelper.GetAttributeAsDateTime(element, DateRangeFromAttribute, false);
            var dateRangeTo = XmlHelper.GetAttributeAsDateTime(element, DateRangeToAttribute, false);

            // The exact date is parsed with the current culture. An attribute that fails to parse
            // is skipped silently, leaving the date null.
            if (exactDate != null && ExactCurveDate.TryParse(exactDate, CultureInfo.CurrentCulture, out var exactCurveDate))
            {
                date = exactCurveDate;
            }

            // Checked after the exact date, so if both attributes are present and both parse, the
            // relative date wins.
            if (relativeDate != null && RelativeCurveDate.TryParse(relativeDate, CultureInfo.InvariantCulture, out var relativeCurveDate))
            {
                date = relativeCurveDate;
            }

            if (curveOffsets != null)
            {
                // The TryParse result is ignored, so a malformed offsets string leaves offsets
                // with whatever TryParse assigns to it.
                CurveOffsets.TryParse(curveOffsets, CultureInfo.InvariantCulture, out offsets);
            }


            var valueType = XmlHelper.GetAttributeAsInt(element, CurveValueTypeAttribute, false) ?? 0;
            var size = XmlHelper.GetAttributeAsInt(element, CurveSizeAttribute, false);

            // A range is built when either end is present, and the missing end becomes null. For
            // example, only DateRangeFrom gives a range that is open at its upper end.
            if (dateRangeFrom != null || dateRangeTo != null)
            {
                var dr = new DateRange(dateRangeFrom != null ? (Date?)dateRangeFrom : null, dateRangeTo != null ? (Date?)dateRangeTo : null);
                return new CurveOptions(date, valueType, size, offsets, dr);
            }

            return new CurveOptions(date, valueType, size, offsets);
        }
        #endregion
    }
}
