/*
 * Maps data-source curve dates onto the layout's date types: exact dates keep their date, relative
 * dates become a period count with a unit, and a missing date means today.
 */
using System;
using Ellevo.Data;

namespace Storm.Layout
{
    public static class CurveDateConverter
    {
        public static ICurveDate Convert(this CurveDate date)
        {
            switch (date)
            {
                case ExactCurveDate d:
                    return new ExactDate { Date = d.Date };

                case RelativeCurveDate f:
                    // For example, 3 periods of CalendarMonth become a DateBack of 3 with
                    // Period.Month; an unmapped unit throws from the Convert below.
                    return new DateBack(f.Periods, f.Type.Convert());

                // Type patterns never match null, so a null date reaches this case instead of the
                // ones above.
                case null:
                    return Today.Instance;

                default:
                    throw new NotSupportedException(
                        $"Unsupported {nameof(CurveDate)} type: {date.GetType()}");
            }
        }

        public static DateBack.Period Convert(
            this RelativeCurveDateType type)
        {
            switch (type)
            {
                case RelativeCurveDateType.Day:
                    return DateBack.Period.Day;
                case RelativeCurveDateType.CalendarWeek:
                    return DateBack.Period.Week;
                case RelativeCurveDateType.CalendarMonth:
                    return DateBack.Period.Month;
                case RelativeCurveDateType.CalendarYear:
                    return DateBack.Period.Year;

                // Only the four listed units are mapped; any other value throws.
                default:
                    throw new NotSupportedException(
                        $"Unsupported {nameof(RelativeCurveDateType)}: {type}");
            }
        }
    }
}
