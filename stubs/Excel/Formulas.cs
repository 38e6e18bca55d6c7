// Stand-in for the Excel object model: evaluation of a cell formula that calls one of the add-in's worksheet functions with literal or cell arguments; other formulas stay text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal static class AddInFormulas
    {
        private static readonly Regex Call = new Regex(@"^=\s*(?:[\w.]+\.)?(?<name>[A-Za-z_]\w*)\s*\((?<args>.*)\)\s*$", RegexOptions.Singleline);

        public static bool TryEvaluate(string formula, RangeClass cell, out object value)
        {
            value = null;
            if (!TryParse(formula, cell.Sheet, out var name, out var args))
                return false;
            var (target, method) = cell.Sheet.App.FindFunction(name);
            if (method == null)
                return false;
            value = cell.Sheet.App.Call(target, method, args, cell);
            return true;
        }

        // The cells each formula refers to, kept since every change asks it of every formula.
        private static readonly Dictionary<(string, WorksheetClass), List<RangeClass>> References = new Dictionary<(string, WorksheetClass), List<RangeClass>>();

        public static bool RefersTo(string formula, WorksheetClass formulaSheet, WorksheetClass changedSheet, CellBlock changed)
        {
            if (!References.TryGetValue((formula, formulaSheet), out var ranges))
            {
                if (!TryParse(formula, formulaSheet, out _, out var args))
                    return false;
                References[(formula, formulaSheet)] = ranges = args.OfType<RangeClass>().ToList();
            }
            return ranges.Any(r => r.Sheet == changedSheet && r.Rects.Any(x => x.Intersects(changed)));
        }

        private static bool TryParse(string formula, WorksheetClass sheet, out string name, out List<object> args)
        {
            args = new List<object>();
            var match = Call.Match(formula);
            name = match.Groups["name"].Value;
            if (!match.Success)
                return false;
            foreach (var text in Split(match.Groups["args"].Value))
            {
                if (!TryArgument(text.Trim(), sheet, out var value))
                    return false;
                args.Add(value);
            }
            if (args.Count == 1 && args[0] == Type.Missing)
                args.Clear();
            return true;
        }

        /// <summary>Splits at the commas outside quotes, quoted sheet names and brackets.</summary>
        internal static List<string> Split(string text)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            char quote = '\0';
            foreach (var c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '(' || c == '{') depth++;
                else if (c == ')' || c == '}') depth--;
                else if (c == ',' && depth == 0)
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

        internal static object Evaluate(string text, WorksheetClass sheet)
        {
            text = text.Trim().TrimStart('=');
            if (TryArgument(text, sheet, out var value) && value != Type.Missing)
                return value is RangeClass range ? range.Value : value;
            if (TryParse("=" + text, sheet, out var name, out var args) && sheet.App.FindFunction(name).Method is var method && method != null)
                return sheet.App.Call(sheet.App.FindFunction(name).Target, method, args, sheet.At(new CellBlock(1, 1, 1, 1)));
            return -2146826259;
        }

        private static bool TryArgument(string text, WorksheetClass sheet, out object value)
        {
            value = Type.Missing;
            if (text.Length == 0)
                return true;
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' && !text.Substring(1, text.Length - 2).Replace("\"\"", "").Contains('"'))
                value = text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            else if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase))
                value = string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                value = number;
            else
                value = sheet.App.Resolve(text, sheet);
            return value != null;
        }
    }
}
