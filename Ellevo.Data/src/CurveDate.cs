using System;
using System.Globalization;

namespace Ellevo.Data
{
    /// <summary>
    /// Forward curve dates. 
    /// </summary>
    public interface CurveDate
    {
        /// <summary>
        /// Matches exact or relative date.
        /// </summary>
        T Match<T>(Func<DateTime, T> exactDate, Func<int, RelativeCurveDateType, T> relativeDate);

        /// <summary>
        /// As ExactCurveDate.
        /// </summary>
        T As<T>(Func<ExactCurveDate, T> exactDate, Func<RelativeCurveDate, T> relativeDate);

        /// <summary>
        /// Formatted string.
        /// </summary>
        /// <param name="cultureInfo"></param>
        /// <returns></returns>
        String ToString(CultureInfo cultureInfo);
    }
}
