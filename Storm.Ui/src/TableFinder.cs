using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Finds the table a cell starts by its marker formula (<c>=GvTableInfo("...", ...)</c> and the like, see
    /// <see cref="GvFormulaNames"/>) and reads the table's saved state from the formula's first argument.
    /// </summary>
    internal static class TableFinder
    {
        private static readonly Regex MarkerCall = new Regex(@"^=\s*(?:[^(]*[.!])?(?<name>Gv\w+)\s*\((?<args>.*)\)\s*$",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, GvTableFormula> Formulas = new Dictionary<string, GvTableFormula>(StringComparer.OrdinalIgnoreCase)
        {
            [GvFormulaNames.QuoteInfo] = GvTableFormula.QuoteInfo,
            [GvFormulaNames.TableInfo] = GvTableFormula.TableInfo,
            [GvFormulaNames.ChartInfo] = GvTableFormula.ChartInfo,
            [GvFormulaNames.ForwardCurveInfo] = GvTableFormula.ForwardCurveInfo,
            [GvFormulaNames.CurveSeriesInfo] = GvTableFormula.CurveSeriesInfo,
            [GvFormulaNames.MatrixInfo] = GvTableFormula.MatrixInfo,
            [GvFormulaNames.OptionChainInfo] = GvTableFormula.OptionChainInfo,
            [GvFormulaNames.MoneynessInfo] = GvTableFormula.MoneynessInfo,
            [GvFormulaNames.TableMarker] = GvTableFormula.TableMarker,
            [GvFormulaNames.CalendarInfo] = GvTableFormula.CalendarInfo,
            [GvFormulaNames.SymbolProperties] = GvTableFormula.SymbolProperties,
        };

        /// <summary>
        /// Which marker formula the cell holds (<see cref="GvTableFormula.Unknown"/> for any other Gv formula) and its first
        /// argument as written: the state as <see cref="PropertyStore.Save"/> made it (quoted pieces joined by <c>&amp;</c>),
        /// which is the form <see cref="PropertyStore.Load"/> reads.
        /// </summary>
        public static bool TryGetFormula(Range cell, out GvTableFormula formula, out string info)
        {
            formula = GvTableFormula.Unknown;
            info = null;
            if (!TryParse(cell, out var name, out var arguments))
                return false;

            formula = Formulas.TryGetValue(name, out var known) ? known : GvTableFormula.Unknown;
            info = arguments.Count > 0 ? arguments[0].Trim() : string.Empty;
            return true;
        }

        public static bool TryGetQuoteInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.QuoteInfo, out info);

        public static bool TryGetTableInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.TableInfo, out info);

        public static bool TryGetTableInfo(Range cell, out TableInfo info) => TryLoad(cell, GvTableFormula.TableInfo, out info);

        public static bool TryGetChartInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.ChartInfo, out info);

        public static bool TryGetChartInfo(Range cell, out TableInfo info) => TryLoad(cell, GvTableFormula.ChartInfo, out info);

        public static bool TryGetForwardCurveInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.ForwardCurveInfo, out info);

        public static bool TryGetForwardCurveInfo(Range cell, out ForwardCurveAndMatrixInfo info) => TryLoad(cell, GvTableFormula.ForwardCurveInfo, out info);

        public static bool TryGetCurveSeriesInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.CurveSeriesInfo, out info);

        public static bool TryGetCurveSeriesInfo(Range cell, out CurveSeriesInfo info) => TryLoad(cell, GvTableFormula.CurveSeriesInfo, out info);

        public static bool TryGetMatrixInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.MatrixInfo, out info);

        public static bool TryGetMatrixInfo(Range cell, out ForwardCurveAndMatrixInfo info) => TryLoad(cell, GvTableFormula.MatrixInfo, out info);

        public static bool TryGetOptionChainInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.OptionChainInfo, out info);

        public static bool TryGetMoneynessInfo(Range cell, out string info) => TryGetInfo(cell, GvTableFormula.MoneynessInfo, out info);

        public static bool TryGetMarker(Range cell, out MarkerData marker) => TryLoad(cell, GvTableFormula.TableMarker, out marker);

        public static bool TryGetCalendarInfo(Range cell, out CalendarMarkerData marker) => TryLoad(cell, GvTableFormula.CalendarInfo, out marker);

        /// <summary>
        /// Reads <c>=GvSymbolProperties(first, second, "orientation")</c>; a missing orientation is vertical.
        /// </summary>
        public static bool TryGetSymbolPropertiesInfo(Range cell, out int first, out int second, out QuotesDirection direction)
        {
            first = second = 0;
            direction = QuotesDirection.Vertical;
            if (!TryParse(cell, out var name, out var arguments) ||
                !Formulas.TryGetValue(name, out var formula) || formula != GvTableFormula.SymbolProperties || arguments.Count < 2 ||
                !int.TryParse(Evaluate(arguments[0], cell.Worksheet), NumberStyles.Integer, CultureInfo.InvariantCulture, out first) ||
                !int.TryParse(Evaluate(arguments[1], cell.Worksheet), NumberStyles.Integer, CultureInfo.InvariantCulture, out second))
                return false;

            if (arguments.Count > 2 && Enum.TryParse(Evaluate(arguments[2], cell.Worksheet), true, out QuotesDirection parsed))
                direction = parsed;
            return true;
        }

        private static bool TryGetInfo(Range cell, GvTableFormula wanted, out string info)
        {
            if (TryGetFormula(cell, out var formula, out info) && formula == wanted)
                return true;
            info = null;
            return false;
        }

        private static bool TryLoad<T>(Range cell, GvTableFormula wanted, out T info) where T : new()
        {
            info = default;
            if (!TryGetInfo(cell, wanted, out var text))
                return false;
            info = new T();
            PropertyStore.Load(info, text);
            return true;
        }

        private static bool TryParse(Range cell, out string name, out List<string> arguments)
        {
            name = null;
            arguments = null;
            if (cell == null || !(cell.Formula is string formula))
                return false;
            var match = MarkerCall.Match(formula);
            if (!match.Success)
                return false;
            name = match.Groups["name"].Value;
            arguments = Split(match.Groups["args"].Value, ',');
            return true;
        }

        /// <summary>
        /// The text of an argument: quoted pieces joined by <c>&amp;</c>, or what Excel makes of a reference or number.
        /// </summary>
        private static string Evaluate(string argument, Worksheet sheet)
        {
            var pieces = Split(argument, '&').Select(p => p.Trim()).ToList();
            if (pieces.All(p => p.Length >= 2 && p[0] == '"' && p[p.Length - 1] == '"'))
                return string.Concat(pieces.Select(p => p.Substring(1, p.Length - 2).Replace("\"\"", "\"")));
            if (argument.Trim().Length == 0)
                return string.Empty;
            return Convert.ToString(ExcelUtilities.Evaluate(argument.Trim(), sheet), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits at the separators outside quotes and brackets.
        /// </summary>
        private static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (var c in text)
            {
                if (c == '"') quoted = !quoted;
                else if (!quoted && c == '(') depth++;
                else if (!quoted && c == ')') depth--;
                else if (!quoted && depth == 0 && c == separator)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            parts.Add(current.ToString());
            return parts;
        }
    }
}
