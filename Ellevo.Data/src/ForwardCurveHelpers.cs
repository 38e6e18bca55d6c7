/*
 * Classifies symbol strings by their prefix. Two case-insensitive prefixes mark two kinds of root,
 * and IsVeldeliaSymbol is true when either prefix matches. IsDataHubRoot instead looks for "!"
 * after any leading whitespace, which the other checks do not skip. Every check returns false for
 * a null symbol.
 */
using System;

namespace Ellevo.Data
{
    public static class ForwardCurveHelpers
    {
        public const string DGPrefix = "#DG.";
        public const string GDMPrefix = "#GDM.";

        public static bool IsDataVeldeliaRoot(string symbol)
        {
            return symbol?.StartsWith(DGPrefix, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public static bool IsDataManagerRoot(string symbol)
        {
            return symbol?.StartsWith(GDMPrefix, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public static bool IsVeldeliaSymbol(string symbol)
        {
            if (symbol == null)
                return false;
            return symbol.StartsWith(GDMPrefix, StringComparison.OrdinalIgnoreCase) ||
                   symbol.StartsWith(DGPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDataHubRoot(string symbol)
        {
            return symbol?.TrimStart().StartsWith("!") ?? false;
        }
    }
}
