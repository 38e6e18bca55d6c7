/*
 * Flag helpers for GvDescriptionParts: Has tests for overlapping bits, Set combines flags with OR,
 * and From builds a set of parts from five booleans on top of a default.
 */
namespace Storm.Layout
{
    public static class GvDescriptionPartsExtensions
    {
        public static bool Has(this GvDescriptionParts a, GvDescriptionParts b)
        {
            // This is true when the two values share any bit, so a combined b matches if any one
            // of its parts is present, and None never matches.
            return (a & b) != 0;
        }

        public static GvDescriptionParts Set(this GvDescriptionParts a, GvDescriptionParts b)
        {
            return a | b;
        }

        public static GvDescriptionParts From
            (
                bool showSymbolName,
                bool showDescription,
                bool showCurrencyAndSource,
                bool showUnit,
                bool showField,
                GvDescriptionParts defaultValue = GvDescriptionParts.None
            )
        {
            // Parts are only added, never removed, so bits already in defaultValue stay set even
            // when the matching argument is false.
            GvDescriptionParts result = defaultValue;

            if (showSymbolName)
            {
                result = result.Set(GvDescriptionParts.SymbolName);
            }

            if (showDescription)
            {
                result = result.Set(GvDescriptionParts.Description);
            }

            if (showCurrencyAndSource)
            {
                result = result.Set(GvDescriptionParts.CurrencyAndSource);
            }

            if (showUnit)
            {
                result = result.Set(GvDescriptionParts.Unit);
            }

            if (showField)
            {
                result = result.Set(GvDescriptionParts.Field);
            }

            return result;
        }
    }
}
