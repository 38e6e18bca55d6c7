using System.Collections.Generic;
using System.Text;

namespace QuadeRex.Functional
{
    /// <summary>
    /// Splits a formula into tokens. Every character of the formula is in exactly one token, so the values of the tokens,
    /// joined, give the formula back; the last token is an empty <see cref="TokenType.EndOfFormula"/>.
    /// </summary>
    public static class Lexer
    {
        /// <summary>
        /// The kinds of token. Several names stand for one kind, as the parsers name them.
        /// </summary>
        public enum TokenType
        {
            /// <summary>Spaces, tabs and line breaks.</summary>
            Whitespace,

            /// <summary>A bare word: a symbol, a function or a keyword.</summary>
            Identifier,
            Keyword = Identifier,
            Symbol = Identifier,

            /// <summary>A quoted string, quotes and escapes (<c>\"</c>, <c>\\</c>) included.</summary>
            Text,
            String = Text,

            Integer,
            Number = Integer,
            Float,

            /// <summary><c>(</c></summary>
            GroupBegin,
            LParen = GroupBegin,
            UdfStart = GroupBegin,

            /// <summary><c>)</c></summary>
            GroupEnd,
            RParen = GroupEnd,
            UdfEnd = GroupEnd,

            /// <summary><c>[</c></summary>
            ListBegin,

            /// <summary><c>[</c> right after a quoted string: a contract index.</summary>
            IndexBegin,

            /// <summary><c>]</c></summary>
            ListEnd,
            IndexEnd = ListEnd,

            /// <summary><c>;</c></summary>
            EndOfStatement,

            /// <summary><c>,</c></summary>
            ValueSeparator,
            Comma = ValueSeparator,

            /// <summary><c>=</c>, <c>:</c>, comparisons and any other sign.</summary>
            Operator,
            Assignment = Operator,

            /// <summary><c>+ - * /</c></summary>
            ArithmeticOperator,

            /// <summary><c>=&gt;</c></summary>
            RuleDefinition,

            /// <summary>A user defined function: <c>@</c> and its name.</summary>
            Udf,

            EndOfFormula,
        }

        public sealed class Token
        {
            public Token(TokenType type, string value, int position)
            {
                Type = type;
                Value = value;
                Position = position;
            }

            public TokenType Type { get; }

            public string Value { get; }

            /// <summary>
            /// The index in the formula of the token's first character.
            /// </summary>
            public int Position { get; }

            /// <summary>
            /// True for whitespace, which the parsers skip.
            /// </summary>
            public bool IsEmpty() => Type == TokenType.Whitespace;

            public override string ToString() => Type + " " + Value;
        }

        public static IEnumerable<Token> Lex(string formula)
        {
            int i = 0;
            TokenType? previous = null;

            while (i < formula.Length)
            {
                int start = i;
                char c = formula[i];
                TokenType type;

                if (char.IsWhiteSpace(c))
                {
                    while (i < formula.Length && char.IsWhiteSpace(formula[i]))
                        i++;
                    type = TokenType.Whitespace;
                }
                else if (c == '"')
                {
                    for (i++; i < formula.Length && formula[i] != '"'; i++)
                    {
                        if (formula[i] == '\\')
                            i++;
                    }

                    i = System.Math.Min(i + 1, formula.Length);
                    type = TokenType.Text;
                }
                else if (IsWordStart(c) || (c == '@' && i + 1 < formula.Length && IsWordStart(formula[i + 1])))
                {
                    for (i++; i < formula.Length && IsWordPart(formula[i]); i++)
                    {
                    }

                    type = c == '@' ? TokenType.Udf : TokenType.Identifier;
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < formula.Length && char.IsDigit(formula[i + 1])))
                {
                    while (i < formula.Length && char.IsDigit(formula[i]))
                        i++;

                    type = TokenType.Integer;
                    if (i + 1 < formula.Length && formula[i] == '.' && char.IsDigit(formula[i + 1]))
                    {
                        for (i++; i < formula.Length && char.IsDigit(formula[i]); i++)
                        {
                        }

                        type = TokenType.Float;
                    }
                }
                else
                {
                    i++;
                    switch (c)
                    {
                        case '(': type = TokenType.GroupBegin; break;
                        case ')': type = TokenType.GroupEnd; break;
                        case '[': type = previous == TokenType.Text ? TokenType.IndexBegin : TokenType.ListBegin; break;
                        case ']': type = TokenType.ListEnd; break;
                        case ';': type = TokenType.EndOfStatement; break;
                        case ',': type = TokenType.ValueSeparator; break;
                        case '+':
                        case '-':
                        case '*':
                        case '/': type = TokenType.ArithmeticOperator; break;
                        case '=' when i < formula.Length && formula[i] == '>':
                            i++;
                            type = TokenType.RuleDefinition;
                            break;
                        default:
                            while (i < formula.Length && "<>=!".IndexOf(formula[i]) >= 0 && "<>=!".IndexOf(c) >= 0)
                                i++;
                            type = TokenType.Operator;
                            break;
                    }
                }

                previous = type;
                yield return new Token(type, formula.Substring(start, i - start), start);
            }

            yield return new Token(TokenType.EndOfFormula, string.Empty, formula.Length);
        }

        private static bool IsWordStart(char c) => char.IsLetter(c) || c == '_';

        private static bool IsWordPart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.';
    }
}
