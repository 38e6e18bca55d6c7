using System.Collections.Generic;

using System;
using System.Text.RegularExpressions;

namespace QuadeRex
{
    /// <summary>
    /// Helper class for parsing/generation of CSV data.
    /// </summary>
    public static class CsvHelpers
    {
        /// <summary>
        /// Separate fields by ';'
        /// </summary>
        public const char SemiColonSeparator = ';';
        /// <summary>
        /// Separate fields by '\t'
        /// </summary>
        public const char TabSeparator = '\t';
        /// <summary>
        /// Wrap values in '"' if needed (value contains separator character, newlines, etc.)
        /// </summary>
        public const char Quote = '"';

        /// <summary>
        /// Split csv record to fields.
        /// </summary>
        /// <param name="s">CSV record</param>
        /// <param name="parseFunctionCalls">
        /// Enables support for parsing of method call expressions. Field can now contain a method call
        /// expression in form of "name(a,"b",'c')", where named function call is followed by arguments
        /// in parentheses, optionally followed by an arithmetic operation with a constant number.
        /// Fields beginning with a parenthesis are not supported: "(a)"</param>
        public static IEnumerable<string> Split(string s, bool parseFunctionCalls = false)
        {
            var regex = parseFunctionCalls
                ? __csvWithFunctionCallsRegex
                : __csvRegex;
            var matches = regex.Matches(s);
            foreach (Match match in matches)
            {
                var groups = match.Groups;
                var group = groups[1].Success
                    ? groups[1]
                    : (groups[2].Success
                        ? groups[2]
                        : groups[3]);
                yield return group.Value.Trim();
            }
        }

        private static string BuildBalancedParenthesisPattern(string open, string close)
        {
            return $@"{open}[^{open}{close}]*(?:(?:(?<Open>{open})[^{open}{close}]*)+(?:(?<Close-Open>{close})[^{open}{close}]*)+)*(?(Open)(?!)){close}";
        }

        public static bool RequiresQuotes(string fieldValue, char separator)
        {
            for (var i = 0; i < fieldValue.Length; ++i)
            {
                var c = fieldValue[i];
                if (c == separator || __offendingChars.Contains(c))
                    return true;
            }

            return false;
        }

        public static int AppendCsvFieldValue
        (
            string fieldValue,
            System.Text.StringBuilder buffer,
            char separator,
            bool forceQuotes = false
        )
        {
            if (string.IsNullOrEmpty(fieldValue))
                return 0;

            if (forceQuotes || RequiresQuotes(fieldValue, separator))
            {
                buffer.Append('"');
                var charactersWritten = 1;

                foreach (var c in fieldValue)
                {
                    if (c == '"')
                    {
                        buffer.Append('"');
                        ++charactersWritten;
                    }

                    buffer.Append(c);
                    ++charactersWritten;
                }

                buffer.Append('"');
                ++charactersWritten;

                return charactersWritten;
            }
            else
            {
                buffer.Append(fieldValue);
                return fieldValue.Length;
            }
        }

        #region Internal

        private static readonly Regex __csvRegex = new Regex(
            @"
			\G						# Ensure that next match begins at the end of previous match
			(?:^|,)\s*					# Every match is either at the beginning of line, or after comma (with allowed spaces)
			(?:						# Either a double-quoted string
				(""						# Field's opening quote
				(?>[^""]+|"""")*
				"")						# Field's closing quote
				|
				([^"",]+)				# Or some non-quote/non-comma text
			)?\s*						# We are allowing spaces at the end of the field",
            RegexOptions.IgnorePatternWhitespace);

        private static readonly Regex __csvWithFunctionCallsRegex = new Regex(
            @"
			\G						# Ensure that next match begins at the end of previous match
			(?:^|,)\s*					# Every match is either at the beginning of line, or after comma (with allowed spaces)
			(?:						# Either a double-quoted string
				(""						# Field's opening quote
				(?>[^""]+|"""")*
				"")						# Field's closing quote
				|
				((?>[a-zA-Z0-9]+)" + BuildBalancedParenthesisPattern(@"\(", @"\)") + @"	# Or function call
				(?:[+\-*/]\d+)?)		# Followed by arithmetic operation with constant number
				|
				([^"",()][^"",]*)		# Or some non-quote/non-comma text, that can't begin with paranthesis
			)?\s*						# We are allowing spaces at the end of the field",
            RegexOptions.IgnorePatternWhitespace);

        private static readonly IList<char> __offendingChars = new [] { '"', '\r', '\n' };

        #endregion
    }
}
