using System.Collections.Generic;

namespace Storm
{
    /// <summary>
    /// Splits the argument list of a worksheet formula.
    /// </summary>
    public static class FormulaParameterExtensions
    {
        /// <summary>
        /// Splits <paramref name="parameters"/> at its commas; with <paramref name="respectQuotes"/> a comma inside a quoted
        /// string (quotes doubled within it) or inside parentheses does not split. The parts keep their quotes and spaces.
        /// </summary>
        public static IEnumerable<string> Split(this string parameters, bool respectQuotes)
        {
            if (parameters == null)
                yield break;
            int start = 0, depth = 0;
            bool quoted = false;
            for (int i = 0; i < parameters.Length; i++)
            {
                char c = parameters[i];
                if (respectQuotes && c == '"')
                    quoted = !quoted;
                else if (respectQuotes && !quoted && c == '(')
                    depth++;
                else if (respectQuotes && !quoted && c == ')' && depth > 0)
                    depth--;
                else if (c == ',' && !quoted && depth == 0)
                {
                    yield return parameters.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return parameters.Substring(start);
        }
    }
}
