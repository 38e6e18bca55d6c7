using System.Globalization;

namespace Storm.Layout;

public static partial class CultureSpecificFormatting
{
    /// <summary>
    /// Returns the number format patterns of the current culture, built again when the culture changes.
    /// </summary>
    private static CultureSpecificPatterns EnsureCultureSpecificPatterns()
    {
        var culture = CultureInfo.CurrentCulture;
        var patterns = __cachedPatterns;

        if (!Equals(patterns.CultureInfo, culture))
        {
            patterns = new CultureSpecificPatterns(culture);
            __cachedPatterns = patterns;
        }

        return patterns;
    }
}
