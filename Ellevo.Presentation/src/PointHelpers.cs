using System.Globalization;
using System.Windows;

namespace Ellevo.Presentation
{
    public static class PointHelpers
    {
        /// <summary>Writes the point as "X,Y" in the invariant culture, each coordinate in <paramref name="numberFormat"/>.</summary>
        public static string ToStringInvariant(this Point point, string numberFormat = null) =>
            point.X.ToString(numberFormat, CultureInfo.InvariantCulture) + "," + point.Y.ToString(numberFormat, CultureInfo.InvariantCulture);
    }
}
