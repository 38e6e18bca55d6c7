/*
 * Builds Pidgin parsers that turn MarketScript text into a tree of IExpr nodes, each stamped with
 * start and end positions by WithPosition. Tok-wrapped token parsers (constants, identifiers,
 * quoted symbols) feed Expr, whose operator table puts postfix calls, aliases and symbol ranges
 * over prefix, arithmetic, comparison and logical operators. Statement then adds an optional ';'
 * and bracketed attribute groups. Parse and ParseStatementInCSV run Statement with a position
 * calculator that counts every character as one column, so the end column shows how much input was
 * consumed and leftover text can be turned into a failure. Tokenize repeats the CSV parse to cut a
 * comma-separated line into statement-sized strings; identifiers may contain dots, so "a.b" reads
 * as one name.
 */
using Pidgin;
using Pidgin.Expression;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

using static Pidgin.Parser;
using static Pidgin.Parser<char>;

namespace QuadeRex.Parsing
{
    /// <summary>
    /// Static holder of every parser; those written as expression-bodied properties (Expr,
    /// Statement, the attribute parsers) are rebuilt on each access rather than cached.
    /// </summary>
    public static class MarketScriptParser
    {
        /// <summary>
        /// Skips whitespace on both sides of the token; Try makes a failed match rewind to where
        /// the token began, after the leading whitespace, so another alternative can read the same
        /// characters.
        /// </summary>
        static Parser<char, T> Tok<T>(Parser<char, T> token)
        {
            return SkipWhitespaces.Then(Try(token).Before(SkipWhitespaces));
        }

        /// <summary>
        /// Literal-text form of Tok: Tok("&lt;=") matches "  &lt;=  " and yields "&lt;=".
        /// </summary>
        static Parser<char, string> Tok(string token) => Tok(Parser.String(token));

        static Parser<char, T> Parenthesised<T>(Parser<char, T> parser)
        {
            return parser.Between(Tok("("), Tok(")"));
        }
        static Parser<char, T> InSquareBrackets<T>(Parser<char, T> parser)
        {
            return parser.Between(Tok("["), Tok("]"));
        }

        /// <summary>
        /// Single-quoted text taken as-is up to the next quote, so the content can hold no single
        /// quote; it is not Tok-wrapped, so no whitespace is skipped around it.
        /// </summary>
        static readonly Parser<char, string> String = Token(c => c != '\'').ManyString().Between(Char('\''));

        /// <summary>
        /// Double-quoted text becomes a Symref whose name is everything between the quotes, spaces
        /// included.
        /// </summary>
        static readonly Parser<char, IExpr> QuotedSymbol = WithPosition(Tok(Char('"')
                                                                    .Then(AnyCharExcept(new char[] { '"' }).ManyString())
                                                                    .Then(Char('"'), (h, t) => h))
                                                                   .Select<IExpr>(x => new Symref(x))
                                                                   .Labelled("quotedsymbol"));

        /// <summary>
        /// A number that must be followed by '/', e.g. "3/" yields 3.
        /// </summary>
        static readonly Parser<char, int> MonthNum = Tok(Num).Before(Char('/')).Labelled("MonthNum");

        static readonly Parser<char, char> MonthCode = Tok(Letter).Labelled("MonthCode");

        /// <summary>
        /// The month is boxed as object: a char from MonthCode or an int from MonthNum; the letter
        /// form is tried first and, because Tok uses Try, a digit leaves the input untouched for
        /// MonthNum.
        /// </summary>
        static readonly Parser<char, object> Month = MonthCode.Select<object>(x => x)
            .Or(MonthNum.Select<object>(x => x))
            .Labelled("Month");

        /// <summary>
        /// Records the position before and after the wrapped parser; since that parser usually
        /// starts with Tok, the span includes whitespace skipped on both sides.
        /// </summary>
        private static Parser<char, IExpr> WithPosition(
        Parser<char, IExpr> token)
        {
            return CurrentPos.Then(token.Then(CurrentPos, (tok, endPos) => (tok, endPos)), (startPos, a) => (startPos, a))
                .Select(x =>
            {
                // SetPos changes the node itself, so the same object is returned with its span
                // filled in.
                x.a.tok.SetPos(x.startPos, x.a.endPos);
                return x.a.tok;
            });
        }

        /// <summary>
        /// Builds a fixed-point DoubleConstant by shifting each fraction digit into the integer
        /// part: value 12 and decimals "34" go 12 → 123 → 1234 and return DoubleConstant(1234, 2);
        /// ".5" gives (5, 1) because a missing integer part counts as 0, and "7." gives (7, 0).
        /// </summary>
        private static DoubleConstant applyDecimals(Maybe<int> value, string decimals)
        {
            var decimalslength = decimals.Length;
            var num = value.GetValueOrDefault();
            for (var i = 0; i < decimalslength; i++)
            {
                num *= 10;
                // Subtracting 48, the code of '0', turns an ASCII digit character into its value.
                num += decimals[i] - 48;
            }
            return new DoubleConstant(num, decimalslength);
        }

        /// <summary>
        /// Single-character punctuation tokens, each Tok-wrapped and labelled with its own symbol
        /// for error messages.
        /// </summary>
        static readonly Parser<char, char> OpenSquareBracket = Tok(Char('[')).Labelled("[");
        static readonly Parser<char, char> CloseSquareBracket = Tok(Char(']')).Labelled("]");
        static readonly Parser<char, char> Semicolon = Tok(Char(';')).Labelled(";");
        static readonly Parser<char, char> Colon = Tok(Char(':')).Labelled(":");
        static readonly Parser<char, char> Hash = Tok(Char('#')).Labelled("#");

        // **********************************************************************
        // Identifier
        // **********************************************************************        
        static readonly Parser<char, IExpr> Identifier
            = WithPosition(Tok(OneOf(Letter, Char('_')).Then(
                        OneOf(LetterOrDigit, Char('_'), Char('.')).ManyString(),
                              (h, t) => $"{h}{t}"))
                              .Select<IExpr>(name => new Identifier(name))
                              .Labelled("identifier"));

        /// <summary>
        /// Takes every character up to, not including, the next comma as a name; ManyString also
        /// succeeds on zero characters, so at a comma it yields an empty name. Tokenize uses it for
        /// fields that are not valid statements.
        /// </summary>
        static readonly Parser<char, IExpr> AnyIdentifier
            = WithPosition(Tok(AnyCharExcept(new char[] { ',' }).ManyString())
                              .Select<IExpr>(name => new Identifier(name))
                              .Labelled("identifier"));

        // **********************************************************************
        // udf Identifier
        // **********************************************************************
        static readonly Parser<char, IExpr> UdfIdentifier =
                WithPosition(Tok(Try(Parser.String("@[").Then(Identifier, (h, t) => ((Identifier)t).Name).Then(Char(']'), (h, t) => h)
                           .Then(Identifier, (h, t) => (((Identifier)t).Name, h)))
                    .Or(Char('@').Then(Identifier, (h, t) => (((Identifier)t).Name, ""))))
                           .Select<IExpr>(x => new UdfIdentifier(x.Item1, x.Item2))
                           .Labelled("udf identifier"));

        // **********************************************************************
        // Integer/Numbers
        // **********************************************************************
        static readonly Parser<char, IExpr> IntConstant
            = WithPosition(Tok(Num.Then<Unit, int>(Parser.Not(OneOf(Char('.'), Letter)), (h, t) => h))
                           .Select<IExpr>(x => new IntConstant(x))
                           .Labelled("integer"));


        /// <summary>
        /// An optional integer, a dot and zero or more digits, e.g. "2.50" gives
        /// DoubleConstant(250, 2) via applyDecimals; IntConstant refuses digits followed by '.' or
        /// a letter, so "2.5" is not read as the integer 2.
        /// </summary>
        static readonly Parser<char, IExpr> DoubleConstant
                    = WithPosition(Tok(Num.Optional().Before(Char('.')).Then(
                    Digit.ManyString(), (h, t) => (h, t))
                               .Select<IExpr>(x => applyDecimals(x.h, x.t)))
                               .Labelled("double"));

        /// <summary>
        /// Matched case-insensitively, so "TRUE" and "False" are both accepted.
        /// </summary>
        static readonly Parser<char, IExpr> BoolConstant
            = WithPosition(Tok(CIString("true"))
                .Select<IExpr>(_ => new BoolConstant(true))
            .Or(Tok(CIString("false"))
                .Select<IExpr>(_ => new BoolConstant(false))).Labelled("bool"));

        static readonly Parser<char, IExpr> StringConstant
                    = WithPosition(String
                        .Select<IExpr>(x => new StringConstant(x))
                        .Labelled("string"));

        // **********************************************************************
        // Expression
        // **********************************************************************

        static Parser<char, IExpr> ListParser(Parser<char, IExpr> subExpr)
             => CurrentPos.Then(InSquareBrackets(subExpr.Separated(Tok(",")))
                          , (startpos, list) => (startpos, list))
                          .Then(CurrentPos, (listwithpos, endpos) => (listwithpos, endpos))
                          .Select(args =>
                          {
                              // The ListExpr spans from before '[' to after ']'; "[]" yields an
                              // empty list because Separated accepts zero items.
                              return (IExpr)new ListExpr(args.listwithpos.list, args.listwithpos.startpos, args.endpos);
                          })
                          .Labelled("list");
        /// <summary>
        /// A parenthesised comma list: a single element is unwrapped, so "(a+b)" is only grouping,
        /// while "()" and "(a, b)" give a TupleExpr.
        /// </summary>
        static Parser<char, IExpr> TupleOrExpr(Parser<char, IExpr> subExpr)
            => CurrentPos.Then(Parenthesised(subExpr.Separated(Tok(",")))
                          , (startpos, list) => (startpos, list)).Then(CurrentPos, (listwithpos, endpos) => (listwithpos, endpos))
                          .Select(args =>
                          {
                              var strList = args.listwithpos.list.ToImmutableArray();
                              if (strList.Length == 1)
                              {
                                  // The lone element's span is widened in place to cover the
                                  // parentheses, so "(x)" reports the span of all three
                                  // characters.
                                  strList[0].StartPos = args.listwithpos.startpos;
                                  strList[0].EndPos = args.endpos;
                                  return strList[0];
                              }
                              return (IExpr)new TupleExpr(args.listwithpos.list, args.listwithpos.startpos, args.endpos);
                          })
                          .Labelled("tupleorexpr");


        /// <summary>
        /// Postfix "&lt;n&gt;" (continuation) or "[n]" (contract) alias; each alternative sits
        /// under Try so a '&lt;' or '[' can be re-read by the next parser when the form doesn't
        /// match.
        /// </summary>
        static Parser<char, Func<IExpr, IExpr>> AliasOperator(Parser<char, IExpr> subExpr)
            => Tok(Try(ContinuationOperator).Or(Try(ContractOperator)))
                .Then(CurrentPos, (expr, pos) => (expr, pos)).Select<Func<IExpr, IExpr>>(x => expr =>
                {
                    // The AliasRef arrives from ContinuationOperator or ContractOperator with a
                    // null Expr; applying the function fills in the operand, so "x<2>" becomes an
                    // AliasRef over x.
                    var aliasref = (AliasRef)x.expr;
                    aliasref.Expr = expr;
                    // The start comes from the operand and the end from the alias's own
                    // WithPosition span, so the node covers "x<2>" as a whole.
                    aliasref.SetPos(expr.StartPos, aliasref.EndPos);
                    return aliasref;
                }).Labelled("alias operator");

        /// <summary>
        /// Prefix "name:" that wraps the following operand in a NamedParameter spanning from the
        /// name to the operand's end; Try rewinds when an identifier has no ':' after it so it is
        /// parsed as an ordinary operand. Prefix binds tighter than '+', so "n: a + b" is (n: a) +
        /// b.
        /// </summary>
        static Parser<char, Func<IExpr, IExpr>> NamedParameterParser
            => WithPosition(Try(Identifier.Before(Colon)))
                .Select<Func<IExpr, IExpr>>(ident => expr => { var np = new NamedParameter(((Identifier)ident).Name, expr); np.SetPos(ident.StartPos, expr.EndPos); return np; })
                .Labelled("named parameter");

        /// <summary>
        /// Postfix range "[start:end]", each bound a Month then a year: "x[F24:H25]" sets
        /// StartMonth 'F', StartYear 24, EndMonth 'H', EndYear 25, and "[1/2024:3/2024]" gives
        /// numeric months. A fresh SymRange with a null root is filled by the successive Selects;
        /// the returned function sets Root to the operand and spans from its start to after ']'.
        /// </summary>
        static Parser<char, Func<IExpr, IExpr>> SymbolRangeOperator(Parser<char, IExpr> subExpr)
            => OpenSquareBracket.Then(Month.Select(x => (IExpr)new SymRange(null) { StartMonth = x })
                        .Then(Tok(Num), (h, u) => (h, u)).Select(x => { ((SymRange)x.Item1).StartYear = x.Item2; return x.Item1; })
                        .Before(Tok(Colon)).Then(Month, (h, u) => (h, u)).Select(x => { ((SymRange)x.Item1).EndMonth = x.Item2; return x.Item1; })
                        .Then(Tok(Num), (h, u) => (h, u)).Select(x => { ((SymRange)x.Item1).EndYear = x.Item2; return x.Item1; })
                        .Before(CloseSquareBracket).Then(CurrentPos, (h, u) => (h, u))
                        .Select<Func<IExpr, IExpr>>(x => expr =>
                       {
                           var symRange = ((SymRange)x.h);
                           symRange.Root = expr;
                           symRange.SetPos(expr.StartPos, x.u);
                           return symRange;
                       }
                    )).Labelled("symbolrange");

        /// <summary>
        /// Postfix argument list: "f(a, b)" becomes FunctionCall(f, [a, b]) spanning from f's start
        /// to after ')'; PostfixChainable allows chains such as "f(1)(2)" or "x[F24:H25](1)".
        /// </summary>
        static Parser<char, Func<IExpr, IExpr>> Call(Parser<char, IExpr> subExpr)
            => Parenthesised(subExpr.Separated(Tok(",")))
            .Then(CurrentPos, (list, pos) => (list, pos))
            .Select<Func<IExpr, IExpr>>(
                                (args) =>
                                    (method) =>
                                    {
                                        return new FunctionCall(
                                            method,
                                            args.list.ToImmutableArray(),
                                            method.StartPos, args.pos);
                                    }
                                    ).Labelled("function call");

        /// <summary>
        /// Rows run from tightest to loosest binding: "-a.b" is (-a).b, "a + b * c" multiplies
        /// first, "=" and "!=" sit on separate rows so "a = b != c" is (a = b) != c, and
        /// comparisons bind looser than both, so "a &lt; b = c" is a &lt; (b = c). In the
        /// relational row "&lt;=" and "&gt;=" come before "&lt;" and "&gt;" so the two-character
        /// operator is tried first.
        /// </summary>
        static Parser<char, IExpr> Expr => ExpressionParser.Build<char, IExpr>(
                expr => (
                    OneOf(
                        IntConstant,
                        DoubleConstant,
                        BoolConstant,
                        StringConstant,
                        QuotedSymbol,
                        UdfIdentifier,
                        Identifier,
                        ListParser(expr),
                        TupleOrExpr(expr)),
                    new[]
                    {
                        Operator.PostfixChainable(
                            Call(expr),
                            AliasOperator(expr),
                            SymbolRangeOperator(expr)
                       ),
                        Operator.Prefix(Neg).And(Operator.Prefix(Not)).And(Operator.Prefix(NamedParameterParser)),
                        Operator.InfixL(Dot),
                        Operator.InfixL(Mul).And(Operator.InfixL(Div)),
                        Operator.InfixL(Add).And(Operator.InfixL(Sub)),
                        Operator.InfixL(Equal),
                        Operator.InfixL(NotEqual),
                        Operator.InfixL(LessThanEqual).And(Operator.InfixL(LessThan)).And(Operator.InfixL(GreaterThanEqual)).And(Operator.InfixL(GreaterThan)),
                        Operator.InfixL(And),
                        Operator.InfixL(Or)
                    }
                ))
                .Labelled("expression");

        /// <summary>
        /// Turns an operator-type parser into a combining function; each BinaryOp spans from the
        /// left operand's start to the right operand's end.
        /// </summary>
        static Parser<char, Func<IExpr, IExpr, IExpr>> Binary(Parser<char, BinaryOperatorType> op) =>
            op.Select<Func<IExpr, IExpr, IExpr>>(type => (l, r) => new BinaryOp(type, l, r, l.StartPos, r.EndPos));

        /// <summary>
        /// The op parser yields a positioned UnaryOperator node; its type is read back and its
        /// start becomes the UnaryOp's start, so "-x" spans from '-' to the end of x.
        /// </summary>
        static Parser<char, Func<IExpr, IExpr>> Unary(Parser<char, IExpr> op) =>
            op.Select<Func<IExpr, IExpr>>(
                type =>
                    operand => (new UnaryOp(((UnaryOperator)type).Type, operand, type.StartPos, operand.EndPos)));

        /// <summary>
        /// "&lt;n&gt;" with an integer inside; the AliasRef has no operand until AliasOperator
        /// supplies one.
        /// </summary>
        static readonly Parser<char, IExpr> ContinuationOperator = WithPosition(Tok(IntConstant.Between(Tok("<"), Tok(">")))
                                      .Select<IExpr>(x => new AliasRef(null, x, DeclarationType.Continuation))
                                          .Labelled("continuation operator"));


        static readonly Parser<char, IExpr> ContractOperator = WithPosition(Tok(IntConstant.Between(Tok("["), Tok("]")))
                             .Select<IExpr>(x => new AliasRef(null, x, DeclarationType.Contract))
                                 .Labelled("contract operator"));

        /// <summary>
        /// Each arithmetic operator is a Tok-wrapped literal mapped to its BinaryOperatorType; Sub
        /// and Neg share "-", and the expression builder tries Sub only after an operand and Neg
        /// only before one.
        /// </summary>
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> Add = Binary(Tok("+").ThenReturn(BinaryOperatorType.Add));
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> Sub = Binary(Tok("-").ThenReturn(BinaryOperatorType.Substract));
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> Mul = Binary(Tok("*").ThenReturn(BinaryOperatorType.Multiply));
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> Div = Binary(Tok("/").ThenReturn(BinaryOperatorType.Divide));

        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> Equal = Binary(Tok("=").ThenReturn(BinaryOperatorType.Equal));
        /// <summary>
        /// "!=" shares its first character with Not's "!", but NotEqual is only tried between
        /// operands and Not only before one.
        /// </summary>
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> NotEqual = Binary(Tok("!=").ThenReturn(BinaryOperatorType.NotEqual));

        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> LessThan = Binary(Tok("<").ThenReturn(BinaryOperatorType.LessThan));
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> LessThanEqual = Binary(Tok("<=").ThenReturn(BinaryOperatorType.LessThanEqual));
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> GreaterThan = Binary(Tok(">").ThenReturn(BinaryOperatorType.GreaterThan));
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> GreaterThanEqual = Binary(Tok(">=").ThenReturn(BinaryOperatorType.GreaterThanEqual));

        /// <summary>
        /// "&amp;" and "|" are single characters, with And on a tighter row than Or, so "a | b
        /// &amp; c" is a | (b &amp; c).
        /// </summary>
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> And = Binary(Tok("&").ThenReturn(BinaryOperatorType.And));
        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> Or = Binary(Tok("|").ThenReturn(BinaryOperatorType.Or));

        static readonly Parser<char, Func<IExpr, IExpr>> Neg = Unary(WithPosition(Tok("-").Select<IExpr>(x => new UnaryOperator(UnaryOperatorType.Negate))));
        static readonly Parser<char, Func<IExpr, IExpr>> Not = Unary(WithPosition(Tok("!").Select<IExpr>(x => new UnaryOperator(UnaryOperatorType.Not))));

        static readonly Parser<char, Func<IExpr, IExpr, IExpr>> Dot = Binary(Tok(".").ThenReturn(BinaryOperatorType.Dot));

        /// <summary>
        /// Advances one column per character, newlines included, and never changes the line, so Col
        /// - 1 counts the characters consumed: a full parse of a 5-character input ends at column
        /// 6.
        /// </summary>
        static readonly Pidgin.Configuration.IConfiguration<char> _ignoreLinesPositionCalc =
            Pidgin.Configuration.Configuration.WithPosCalculator(Pidgin.Configuration.CharDefaultConfiguration.Instance, _ => new SourcePosDelta(0, 1));

        /// <summary>
        /// Parses input string. Ignores any non MarketScript code e.g. after the line terminated.
        /// </summary>
        public static IExpr ParseOrThrow(string input)
        {
            // Runs Expr alone with Pidgin's default configuration, so positions count lines
            // normally, no ';' or attributes are read, and text left after the expression is not
            // checked.
            return Expr.ParseOrThrow(input);
        }

        public static Result<char, IExpr> Parse(ReadOnlySpan<char> input)
        {
            var result = Statement.Parse(input, _ignoreLinesPositionCalc);
            if (result.Success)
            {
                // An end column at or below the length means text remains: for "a+b x" (length 5)
                // the statement ends at column 5, after "a+b ", so the success is turned into a
                // failure.
                if (result.Value.EndPos.Col <= input.Length)
                {
                    // Running an always-failing parser on the same input produces a failed Result
                    // of the right type with the message "Syntax Error".
                    return Fail<IExpr>("Syntax Error").Parse(input);
                }
            }
            // Failed parses are returned unchanged with Pidgin's own error.
            return result;
        }

        /// <summary>
        /// Like Parse, but text after the statement is allowed when the first non-whitespace
        /// character left is a comma, so one field of a comma-separated line can be parsed on its
        /// own.
        /// </summary>
        public static Result<char, IExpr> ParseStatementInCSV(string input)
        {
            var result = Statement.Parse(input, _ignoreLinesPositionCalc);
            if (result.Success)
            {
                if (result.Value.EndPos.Col <= input.Length)
                {
                    // EndPos.Col - 1 is the zero-based index of the first unconsumed character;
                    // for "a+b, c" the statement ends at column 4, the scan starts at index 3,
                    // finds ',' and keeps the success.
                    for (int i = result.Value.EndPos.Col - 1; i < input.Length; i++)
                    {
                        if (input[i] == ',')
                            break;
                        // Any other character before a comma is text the statement grammar did not
                        // take, so the field is rejected.
                        if (!char.IsWhiteSpace(input[i]))
                        {
                            return Fail<IExpr>("Syntax Error").Parse(input);
                        }
                    }
                }
            }
            return result;
        }

        public static Result<char, IExpr> Parse(string input)
        {
            return Parse(input.AsSpan());
        }

        /// <summary>
        /// Tokenize string. Partial parsing until we reach the end of the input.
        /// </summary>
        public static IEnumerable<string> Tokenize(string input)
        {
            // Null or empty input yields no tokens.
            if (input == null || input.Length == 0)
            {
                yield break;
            }
            // Trimming first means each field's statement starts at column 1.
            input = input.Trim();
            do
            {
                bool expectingResult = false;
                if (input.StartsWith("="))
                {
                    // TrimStart drops every leading '=', so "==a" and "=a" both come back as "=a"
                    // once the single '=' is re-added to the slice.
                    input = input.TrimStart(new char[] { '=' });
                    expectingResult = true;
                }
                // When the field is not a valid statement, AnyIdentifier takes the raw text up to
                // the next comma instead.
                var result = ParseStatementInCSV(input)
                    .Or(AnyIdentifier.Parse(input, _ignoreLinesPositionCalc));
                if (!result.Success)
                {
                    yield break;
                }
                var startpos = result.Value.StartPos.Col;
                var endpos = result.Value.EndPos.Col;
                // Columns are 1-based, so the slice starts at startpos - 1 and is endpos -
                // startpos long; it may end with whitespace the tokens skipped before a comma.
                var lineslice = input.Substring(startpos - 1, endpos - startpos);
                yield return expectingResult ? "=" + lineslice : lineslice;

                // An end column past the length means the rest of the input was consumed.
                if (endpos > input.Length)
                {
                    yield break;
                }
                // Starting at index endpos skips the comma at index endpos - 1: "=a+1, b" first
                // yields "=a+1" (end column 4), then " b" is trimmed and yielded as "b". A
                // trailing comma as in "a," leaves an empty remainder and no empty token, while
                // ",x" yields "" and then "x".
                input = input.Substring(endpos).Trim();
            } while (input.Length > 0);

            yield break;
        }

        /// <summary>
        /// "#2" gives PrecisionSpecifier(2).
        /// </summary>
        static Parser<char, IExpr> PrecisionAttribute => WithPosition(Hash.Then(Num.Select<IExpr>(x => new PrecisionSpecifier(x))));

        /// <summary>
        /// Accepts a quoted symbol only if DateTime.TryParse, using the current culture, accepts
        /// its text; otherwise fails expecting "date".
        /// </summary>
        static Parser<char, IExpr> QuotedDate => QuotedSymbol.Assert(x => DateTime.TryParse(((Symref)x).Name, out _), "date");

        /// <summary>
        /// Keyword "validfrom", matched case-sensitively, then ':' and a quoted date; the true flag
        /// marks a start bound, and ValidUntilAttribute passes false.
        /// </summary>
        static Parser<char, IExpr> ValidFromAttribute
                   => WithPosition(Tok(Parser.String("validfrom")).Then(Colon).Then(QuotedDate)
                                  .Select<IExpr>(x => new ValidFromUntilAttribute(((Symref)x).Name, true))
                                  .Labelled("valid-from"));

        static Parser<char, IExpr> ValidUntilAttribute
            => WithPosition(Tok(Parser.String("validuntil")).Then(Colon).Then(QuotedDate)
                           .Select<IExpr>(x => new ValidFromUntilAttribute(((Symref)x).Name, false))
                           .Labelled("valid-until"));

        /// <summary>
        /// ':' then a DoubleConstant, which needs a '.', as in ":1.5"; the node is kept as whatever
        /// text its ToString gives.
        /// </summary>
        static Parser<char, string> ConvFactorSpecifier
         => Colon.Then(DoubleConstant.Select(x => x.ToString()));

        static Parser<char, string> CurrencySourceSpecifier
            => Colon.Then(Letter.ManyString());

        /// <summary>
        /// Both alternatives begin with ':', so each sits under Try to let the second re-read the
        /// colon after the first fails.
        /// </summary>
        static Parser<char, string> ConversionSpecifier
            => OneOf(
                Try(ConvFactorSpecifier),
                Try(CurrencySourceSpecifier)
               );

        static Parser<char, IExpr> ConversionAttribute
            => WithPosition(Tok(Char('@')).Then(Tok(Letter.ManyString()))
                           .Then(ConversionSpecifier.Optional(), (value, spec) => (value, spec))
                           .Select<IExpr>(x => new ConversionSpecifier(x.value, x.spec.GetValueOrDefault(string.Empty)))
                           .Labelled("currency-unit-currency source"));


        /// <summary>
        /// "hi_low:n" with no whitespace skipping and no position stamped on the node.
        /// </summary>
        static Parser<char, IExpr> HighLowAttribute
                  => Parser.String("hi_low").Then(Colon).Then(Num).Select(x => (IExpr)new HighLowAttribute(x));


        /// <summary>
        /// One bracketed group of comma-separated attributes, e.g. "[#2, hi_low:1]"; Separated also
        /// accepts "[]".
        /// </summary>
        static Parser<char, IEnumerable<IExpr>> Attribute =>
                OpenSquareBracket.Then(OneOf(PrecisionAttribute,
                                             ValidFromAttribute,
                                             ValidUntilAttribute,
                                             ConversionAttribute,
                                             HighLowAttribute)
                                             .Separated(Tok(","))
                                      .Before(CloseSquareBracket));

        /// <summary>
        /// Flattens the attribute groups in order, keeping only nodes that are StatementAttribute
        /// and dropping the rest.
        /// </summary>
        static IEnumerable<StatementAttribute> ConcatAttributes(IEnumerable<IEnumerable<IExpr>> attributes)
        {
            var attrList = new List<StatementAttribute>();
            foreach (var attrs in attributes)
            {
                foreach (var attr in attrs)
                {
                    if (attr is StatementAttribute sa)
                        attrList.Add(sa);
                }
            }
            return attrList;
        }

        /// <summary>
        /// An expression, then optionally ';' and any number of attribute groups. Without ';' the
        /// attribute list is empty and the statement ends where the expression ends; with it the
        /// end is after the last group, so "a;" ends after the ';'. "x; [#2][hi_low:1]" collects
        /// both groups through ConcatAttributes.
        /// </summary>
        static Parser<char, IExpr> Statement =>
            Expr.Then(Semicolon.Then(
                    Attribute.Many().Then(CurrentPos, (attr, endpos) => (attr, endpos))).Optional(),
                    (expr, attrspos) => (expr, attrspos))
                .Select(x => (IExpr)new Statement(x.expr, ConcatAttributes(x.attrspos.GetValueOrDefault((new List<IEnumerable<IExpr>>(), default)).attr), x.expr.StartPos, x.attrspos.GetValueOrDefault((null, x.expr.EndPos)).endpos));

    }
}
