/*
 * StringBuilder extensions that append name=value pairs, either raw or with the value wrapped in
 * single quotes and each embedded quote doubled.
 */
using System.Text;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class QueryArgumentHelpers
    {
        private const char __singleQuote = '\'';
        private const string __singleQuoteEscapeSequence = "''";

        public static StringBuilder AppendArgument(this StringBuilder sb, string name, string value)
        {
            // No escaping is done here, so the value must not need quoting.
            return sb.Append(name).Append('=').Append(value);
        }

        public static StringBuilder AppendQuotedArgument(this StringBuilder sb, string name, string value)
        {
            return sb.Append(name).Append("='")
                .AppendEscaped(value).Append('\'');
        }

        /// <summary>
        /// A null or empty string appends nothing. For example, O'Brien is written as O''Brien, so
        /// AppendQuotedArgument produces name='O''Brien'.
        /// </summary>
        public static StringBuilder AppendEscaped(this StringBuilder sb, string str)
        {
            if (str is null || str.Length <= 0)
                return sb;

            for (int i = 0; i < str.Length; ++i)
            {
                if (str[i] == __singleQuote)
                {
                    sb.Append(__singleQuoteEscapeSequence);
                }
                else
                {
                    sb.Append(str[i]);
                }
            }

            return sb;
        }
    }
}
