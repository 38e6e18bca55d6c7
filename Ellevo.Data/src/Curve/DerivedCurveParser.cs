/*
 * Extracts the body of a derived-curve formula from its lexer tokens and rewrites it as text. The
 * body is the run of tokens between the first "(" after the assignment token and the final ")"
 * before the end-of-formula token, and it must start and end with a line break. A small state
 * machine then copies the body tokens verbatim, with two exceptions. A user-function call whose
 * only argument is the formula's parameter is reduced to its function token. A fixed curve chain
 * call pattern is replaced by the value of its string token. Any partial match is written back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuadeRex;
using QuadeRex.Collections;
using static QuadeRex.Functional.Lexer;
using QuadeRex.Text;

namespace Ellevo.Data.Curve
{
    internal class DerivedCurveParser
    {
        private readonly List<Token> _tokens;
        private readonly string _parameter;

        private int _position;
        private State _state;
        private readonly StringBuilder _result = new StringBuilder();
        private const string ErrorMessage = "Invalid derived curve formula syntax.";

        private DerivedCurveParser(List<Token> tokens, string parameter)
        {
            _tokens = tokens;
            _parameter = parameter;
        }

        public static string Parse(List<Token> tokens, string parameter)
        {
            var parser = new DerivedCurveParser(tokens, parameter);
            return parser.Parse();
        }

        /// <summary>
        /// The steps must run in this order: find the body start, strip the opening line break,
        /// trim the closing tokens and the final line break, then run the states. The trimming
        /// changes the list passed to the static Parse.
        /// </summary>
        private string Parse()
        {
            // The body opens with the first "(" after the "let name(parameter) =" header.
            _position = _tokens.FindIndex(_tokens.IndexOf(x => x.Type == TokenType.Assignment), x => x.Type == TokenType.LParen) + 1;
            // The token right after "(" must be whitespace that begins with a line break; Next
            // throws the formula error if no token is left.
            if (Next.Type != TokenType.Whitespace || !Next.Value.StartsWith(Environment.NewLine))
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);

            // Only the indentation after that line break is kept, so the output starts at the
            // first body line.
            var initialWhitespaces = Next.Value.Substring(Environment.NewLine.Length);
            _result.AppendIf(initialWhitespaces.Length > 0, initialWhitespaces);
            _position++;

            // The list must end with ")" followed by the end-of-formula token, or TrimLast throws.
            TrimLast(TokenType.EndOfFormula);
            TrimLast(TokenType.RParen);

            // After trimming, the last token must be whitespace ending in a line break. The text
            // before that break is kept: spaces followed by a newline keep just the spaces, and a
            // bare newline removes the token.
            if (_tokens.Count == 0 || _tokens.Last().Type != TokenType.Whitespace || !_tokens.Last().Value.EndsWith(Environment.NewLine))
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);

            var lastToken = _tokens.Last();
            var finalWhitespaces = lastToken.Value.Substring(0, lastToken.Value.Length - Environment.NewLine.Length);

            if (finalWhitespaces.Length > 0)
                _tokens[_tokens.Count - 1] = new Token(TokenType.Whitespace, finalWhitespaces, lastToken.Position);
            else
                _tokens.RemoveAt(_tokens.Count - 1);

            // _state starts as Any, the enum's default value, and each handler returns the next
            // state until one returns Eof.
            while (true)
            {
                if (_state == State.Eof)
                    break;
                switch (_state)
                {
                    case State.Any:
                        _state = ParseAny();
                        break;
                    case State.UdfCall:
                        _state = ParseUdfCall();
                        break;
                    case State.CurveCall:
                        _state = ParseCurveCall();
                        break;
                }
            }

            return _result.ToString();
        }

        /// <summary>
        /// Copies tokens as they are until a Udf token or the identifier "curve" is next; the call
        /// handlers then start at that token.
        /// </summary>
        private State ParseAny()
        {
            while (_position < _tokens.Count)
            {
                if (Next.Type == TokenType.Udf)
                    return State.UdfCall;
                if (Next.Type == TokenType.Identifier && Next.Value == "curve")
                    return State.CurveCall;
                _result.Append(Next.Value);
                _position++;
            }
            return State.Eof;
        }

        /// <summary>
        /// Matches the Udf token followed by UdfStart, the parameter identifier and UdfEnd, passing
        /// over tokens for which IsEmpty holds. On a full match only the Udf token's text is
        /// written, so the bracketed parameter and any passed-over tokens are dropped. On a
        /// mismatch the consumed tokens are written back, and Any resumes at the mismatching token,
        /// which has not been consumed.
        /// </summary>
        private State ParseUdfCall()
        {
            int bufferHead = _position++;
            var expectedTokenType = TokenType.UdfStart;
            while (_position < _tokens.Count)
            {
                if (Next.IsEmpty())
                {
                    _position++;
                    continue;
                }

                if (expectedTokenType != Next.Type || (expectedTokenType == TokenType.Identifier && Next.Value != _parameter))
                {
                    EmitBuffer(bufferHead);
                    return State.Any;
                }

                switch (expectedTokenType)
                {
                    case TokenType.UdfStart:
                        expectedTokenType = TokenType.Identifier;
                        break;
                    case TokenType.Identifier:
                        expectedTokenType = TokenType.UdfEnd;
                        break;
                    case TokenType.UdfEnd:
                        _result.Append(_tokens[bufferHead].Value);
                        _position++;
                        return State.Any;
                    default:
                        throw new InvalidOperationException("Invalid parser state.");
                }
                _position++;
            }

            EmitBuffer(bufferHead);
            return State.Eof;
        }

        /// <summary>
        /// After "curve", expects in order: UdfStart, chain, UdfStart, a string, UdfEnd, a number,
        /// Step, a number, the parameter, a number, ")" and UdfEnd. When all twelve match, the
        /// whole call becomes the string token's value and the numbers are discarded. A mismatch,
        /// or running out of tokens, writes back everything consumed.
        /// </summary>
        private State ParseCurveCall()
        {
            int bufferHead = _position++;
            int expectedToken = 0;
            string symbol = null;
            while (_position < _tokens.Count)
            {
                if (Next.IsEmpty())
                {
                    _position++;
                    continue;
                }

                var isExpectedToken = false;
                switch (expectedToken)
                {
                    case 0: isExpectedToken = Next.Type == TokenType.UdfStart; break;
                    case 1: isExpectedToken = Next.Type == TokenType.Identifier && Next.Value == "chain"; break;
                    case 2: isExpectedToken = Next.Type == TokenType.UdfStart; break;
                    // symbol is assigned even when this check fails, but it is used only after all
                    // twelve tokens have matched.
                    case 3: isExpectedToken = Next.Type == TokenType.String; symbol = Next.Value; break;
                    case 4: isExpectedToken = Next.Type == TokenType.UdfEnd; break;
                    case 5: isExpectedToken = Next.Type == TokenType.Number; break;
                    case 6: isExpectedToken = Next.Type == TokenType.Identifier && Next.Value == "Step"; break;
                    case 7: isExpectedToken = Next.Type == TokenType.Number; break;
                    case 8: isExpectedToken = Next.Type == TokenType.Identifier && Next.Value == _parameter; break;
                    case 9: isExpectedToken = Next.Type == TokenType.Number; break;
                    case 10: isExpectedToken = Next.Type == TokenType.RParen; break;
                    case 11: isExpectedToken = Next.Type == TokenType.UdfEnd; break;
                }
                if (!isExpectedToken)
                {
                    EmitBuffer(bufferHead);
                    return State.Any;
                }

                if (++expectedToken == 12)
                {
                    _result.Append(symbol);
                    _position++;
                    return State.Any;
                }
                _position++;
            }

            EmitBuffer(bufferHead);
            return State.Eof;
        }

        private void TrimLast(TokenType type)
        {
            var tail = _tokens.Count - 1;
            if (tail >= 0 && _tokens[tail].Type == type)
                _tokens.RemoveAt(tail);
            else
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
        }

        /// <summary>
        /// Writes the tokens from the call's first token up to, but not including, the current
        /// position, so the unmatched token is left for the next state.
        /// </summary>
        private void EmitBuffer(int from)
        {
            for (int i = from; i < _position; i++)
                _result.Append(_tokens[i].Value);
        }

        private Token Next
        {
            get
            {
                if (_position >= _tokens.Count)
                    throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                return _tokens[_position];
            }
        }

        private enum State
        {
            Any,
            UdfCall,
            CurveCall,
            Eof,
        }
    }
}
