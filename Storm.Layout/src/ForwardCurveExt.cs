/*
 * Expands a pair of curve dates into the sequence of dates between them, for forward-curve and
 * curve-series symbols. Both ends must be of the same kind. Exact dates step one day at a time,
 * DateBack values step one unit, cell references yield just the two ends, and mixed kinds yield
 * nothing.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm.Layout
{
    public static class ForwardCurveExt
    {
        /// <summary>
        /// As an iterator, this method does its null check and all its work only when the result is
        /// enumerated, not when it is called.
        /// </summary>
        public static IEnumerable<ICurveDate> GetDatesTo(this ICurveDate date, ICurveDate dateTo, bool skipWeekends) {
            if (date == null) {
                ExceptionHelpers.ThrowNullReference(nameof(date));
            }
            // Latest, Today, a missing end or identical ends collapse to the single start date.
            if (date is Latest || date is Today || dateTo == null || date.Equals(dateTo)) {
                yield return date;
            } else if (date is ExactDate exactDate && dateTo is ExactDate exactDateTo) {
                var currentDate = exactDate.Date;
                var diff = (exactDateTo.Date - currentDate).Days;
                var increment = diff > 0 ? 1 : -1;
                // The range is inclusive in either direction: from the 2nd to the 5th gives diff 3
                // and four iterations, the 2nd through the 5th. Weekend days are skipped only when
                // requested.
                for (var i = 0; i <= Math.Abs(diff); ++i) {
                    if (!skipWeekends || DateTimeHelpers.IsWeekday(currentDate)) {
                        yield return new ExactDate{Date = currentDate};
                    }

                    currentDate = currentDate.AddDays(increment);
                }
            } else if (date is CellReferenceDate && dateTo is CellReferenceDate) {
                yield return date;

                if (dateTo != null) {
                    yield return dateTo;
                }
            } else if (date is DateBack dateBack && dateTo is DateBack dateBackTo) {
                var increment = dateBackTo.Number - dateBack.Number;
                var diff = increment > 0 ? 1 : -1;
                var number = dateBack.Number;
                // Also inclusive, and every result keeps the start's DatePeriod: Number 1 to 3
                // yields 1, 2 and 3.
                for (var i = 0; i <= Math.Abs(increment); ++i) {
                    yield return new DateBack(number, dateBack.DatePeriod);
                    number += diff;
                }
            }
        }

        public static IEnumerable<ICurveDate> GetCurveDates(this ISelectedForwardCurveSymbol curveSymbol, bool skipWeekends) {
            if (curveSymbol == null) {
                ExceptionHelpers.ThrowNullReference();
            }

            return GetDatesTo(curveSymbol.CurveDate, curveSymbol.CurveDateTo, skipWeekends);
        }

        public static IEnumerable<ICurveDate> GetCurveDates(this ISelectedCurveSeriesSymbol symbol, bool skipWeekends = false) {
            if (symbol == null) {
                ExceptionHelpers.ThrowNullReference();
            }

            return GetDatesTo(symbol.CurveDateFrom, symbol.CurveDateTo, skipWeekends);
        }
    }
}
