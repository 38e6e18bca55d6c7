/*
 * Converts HsbColor to and from invariant-culture text so the string is the same under any user
 * locale; parsing passes on the nullable result of HsbColor.TryParse.
 */
using System.Globalization;

namespace Ellevo.Presentation
{
    public static class HsbColorHelpers
    {
        public static string ToStringInvariant(HsbColor color)
            => color.ToString(true, CultureInfo.InvariantCulture);

        public static HsbColor? FromInvariantString(string hsbStr)
            => HsbColor.TryParse(hsbStr, true, CultureInfo.InvariantCulture);
    }
}
