using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Tells a formula definition that is a function of one date (<c>let name(d) = body</c>) from a plain formula,
    /// and builds the inline formula that evaluates such a function on a given date.
    /// </summary>
    public static class DateFunctionCallParser
    {
        static readonly Regex __dateFunction = new Regex(@"^\s*let\s+(?<name>\w+)\s*\(\s*(?<param>\w+)\s*\)\s*=\s*(?<body>.+?)\s*$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

        public sealed class Result
        {
            internal Result(string formula, string parameter, string body)
            {
                Formula = formula;
                Parameter = parameter;
                Body = body;
            }

            /// <summary>The definition as written, without surrounding blanks.</summary>
            public string Formula { get; }
            public string Parameter { get; }
            public string Body { get; }
            public bool IsDateFunctionCall => Parameter != null;

            /// <summary>The function's body, its parameter replaced by the date, as a formula of its own.</summary>
            public string BuildDateFunctionCallInlineFormula(DateTime date)
            {
                if (!IsDateFunctionCall)
                    return "=" + Formula;
                var literal = "\"" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\"";
                return "=" + Regex.Replace(Body, @"\b" + Regex.Escape(Parameter) + @"\b", literal);
            }
        }

        public static Result Parse(string definition)
        {
            var formula = (definition ?? string.Empty).Trim();
            var match = __dateFunction.Match(formula);
            return match.Success
                ? new Result(formula, match.Groups["param"].Value, match.Groups["body"].Value)
                : new Result(formula, null, null);
        }
    }
}
