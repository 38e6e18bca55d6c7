/*
 * Turns curve formula text into either a terms formula, built here, or a derived formula, built by
 * DerivedCurveParser. The text is lexed, tokens for which IsEmpty is true are filtered out, and a
 * recursive-descent parser walks the remaining tokens with one shared cursor, `_position`. `Next`
 * peeks at the cursor and `Expect` checks and consumes the token there. Every syntax error is
 * raised as `Exception<CurveFormulaExceptionArgs>` with one fixed message. When the text starts
 * with the `let` header but its body is not a valid `curve(...)` call, the whole token list is
 * handed to the derived parser instead. An internal entry point parses a lone curve call from
 * tokens the caller already holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using static QuadeRex.Functional.Lexer;

namespace Ellevo.Data.Curve
{
    public class CurveFormulaParser
    {
        /// <summary>
        /// Every rejection in this class uses this one message, so callers cannot tell which rule
        /// failed.
        /// </summary>
        private const string ErrorMessage = "Invalid curve formula syntax.";

        /// <summary>
        /// Maps the end-of-period roll functions to the period each one snaps to. This map uses the
        /// default comparer, so its keys are case-sensitive, unlike the three maps below.
        /// </summary>
        private static readonly Dictionary<string, ContractPeriod> _lastFunctions =
           new Dictionary<string, ContractPeriod>
           {
                { "eoweek", ContractPeriod.Week },
                { "eomonth", ContractPeriod.Month },
                { "eoquarter", ContractPeriod.Quarter },
                { "eoseason", ContractPeriod.Season },
                { "eoyear", ContractPeriod.Year }
           };

        /// <summary>
        /// Extrapolation keywords, matched case-insensitively. `None` has no entry, so it can never
        /// be written explicitly.
        /// </summary>
        private static readonly Dictionary<string, ExtrapolationType> _extrapolationTypes =
            new Dictionary<string, ExtrapolationType>(StringComparer.OrdinalIgnoreCase)
            {
                { "Last", ExtrapolationType.Last },
                { "Percent", ExtrapolationType.Percent },
                { "Value", ExtrapolationType.Value },
                { "Seasonal", ExtrapolationType.Seasonal },
                { "Trend", ExtrapolationType.Trend }
            };

        private static readonly Dictionary<string, ExtrapolationPeriod> _extrapolationPeriods =
            new Dictionary<string, ExtrapolationPeriod>(StringComparer.OrdinalIgnoreCase)
            {
                { "Month", ExtrapolationPeriod.Month },
                { "Quarter", ExtrapolationPeriod.Quarter },
                { "Year", ExtrapolationPeriod.Year }
            };

        /// <summary>
        /// Only the two explicit ISO periods can be written. `Automatic` is the value used when a
        /// node tuple names no ISO period.
        /// </summary>
        private static readonly Dictionary<string, CurveIsoPeriod> _isoPeriods =
            new Dictionary<string, CurveIsoPeriod>(StringComparer.OrdinalIgnoreCase)
            {
                { "onpeak", CurveIsoPeriod.OnPeak },
                { "offpeak", CurveIsoPeriod.OffPeak }
            };

        /// <summary>
        /// The unfiltered token list, empty tokens included. It is given as a whole to
        /// DerivedCurveParser, which starts from the beginning rather than from `_position`.
        /// </summary>
        private readonly List<Token> _allTokens;
        /// <summary>
        /// The tokens the cursor walks. `_position` indexes this list only, never `_allTokens`.
        /// </summary>
        private readonly List<Token> _tokens;
        /// <summary>
        /// Cursor into `_tokens`. It advances only when a token is consumed, either by `Expect` or
        /// by an explicit increment after a lookahead succeeds.
        /// </summary>
        private int _position;

        private CurveFormulaParser(string formula)
        {
            ExceptionHelpers.ThrowIfNull(formula, nameof(formula));

            _allTokens = Lexer.Lex(formula).ToList();
            // Filtering here means every grammar rule can step over tokens for which IsEmpty is
            // true without checking for them.
            _tokens = _allTokens.Where(token => !token.IsEmpty()).ToList();
        }

        private CurveFormulaParser(List<Token> tokens)
        {
            ExceptionHelpers.ThrowIfNull(tokens, nameof(tokens));

            // Keeps the caller's list itself as `_allTokens`; only the filtered view is a new
            // list.
            _allTokens = tokens;
            _tokens = _allTokens.Where(token => !token.IsEmpty()).ToList();
        }

        /// <summary>
        /// Swallows every exception, not just syntax errors, and reports failure as `false` with a
        /// null result.
        /// </summary>
        public static bool TryParse(string formula, out CurveFormula result)
        {
            try
            {
                result = Parse(formula);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Only ArgumentOutOfRangeException is mapped to the syntax error here. Other exception
        /// types escaping the parser propagate unchanged.
        /// </summary>
        public static CurveFormula Parse(string formula)
        {
            try
            {
                return new CurveFormulaParser(formula).Parse();
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
            }
        }

        /// <summary>
        /// Same contract as TryParse, but for a single curve call taken from an existing token
        /// list.
        /// </summary>
        internal static bool TryParseCurveCall(List<Token> tokens, bool includePrefix, out TermsCurveFormula result)
        {
            try
            {
                result = ParseCurveCall(tokens, includePrefix);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// The date slot of the call must be the keyword `current_date`. With `includePrefix` set,
        /// the call must also start with an `=` operator and consume every non-empty token.
        /// </summary>
        internal static TermsCurveFormula ParseCurveCall(List<Token> tokens, bool includePrefix)
        {
            try
            {
                return new CurveFormulaParser(tokens).ParseCurveCall("current_date", includePrefix);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
            }
        }

        /// <summary>
        /// Expected header: `let`, an identifier, a group holding one keyword, and an assignment.
        /// The keyword captured inside the group is the date parameter that the rest of the formula
        /// refers to.
        /// </summary>
        private CurveFormula Parse()
        {
            Expect(TokenType.Keyword, "let");
            Expect(TokenType.Identifier);
            Expect(TokenType.GroupBegin);
            var dateParameter = Expect(TokenType.Keyword);
            Expect(TokenType.GroupEnd);
            Expect(TokenType.Assignment);

            // Any body that does not begin with the `curve` keyword cannot be a terms formula, so
            // it goes straight to the derived parser.
            if (Next.Type != TokenType.Keyword || Next.Value != "curve")
            {
                return CurveFormula.Derived(DerivedCurveParser.Parse(_allTokens, dateParameter));
            }

            try
            {
                // The prefix flag is false here, so the end-of-input check is done below rather
                // than inside the call.
                var termsFormula = ParseCurveCall(dateParameter, false);
                Expect(TokenType.EndOfFormula);

                // Rejects anything left after the end-of-formula token, so the terms form must
                // cover the whole input.
                if (_position != _tokens.Count)
                {
                    throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                }

                return CurveFormula.Terms(termsFormula);
            }
            catch (Exception<CurveFormulaExceptionArgs>)
            {
                // A body that starts with `curve` but breaks the terms grammar gets a second
                // chance as a derived formula. Only syntax exceptions trigger this fallback.
                return CurveFormula.Derived(DerivedCurveParser.Parse(_allTokens, dateParameter));
            }
        }

        /// <summary>
        /// Grammar: `curve(` terms, interpolation, the date keyword, error tolerance, then up to
        /// three optional sections, each item led by a statement separator, and finally `)`. The
        /// optional sections are positional. Priorities can only follow roll rules, and
        /// extrapolation can only follow priorities.
        /// </summary>
        private TermsCurveFormula ParseCurveCall(string date, bool includePrefix)
        {
            var builder = new TermsCurveFormulaBuilder();

            if (includePrefix)
            {
                Expect(TokenType.Operator, "=");
            }

            Expect(TokenType.Keyword, "curve");
            Expect(TokenType.GroupBegin);
            // The terms are produced by a lazy iterator that moves `_position`. ToList drains it
            // now, so the Expect on the next line sees the token after the last term.
            builder.Terms = ParseNodes().ToList();

            Expect(TokenType.EndOfStatement);
            ParseInterpolation(builder);

            Expect(TokenType.EndOfStatement);
            // The third slot must repeat the header's date parameter exactly, for example `d` when
            // the header is `let f(d) =`.
            Expect(TokenType.Keyword, date);

            Expect(TokenType.EndOfStatement);
            // The tolerance may be signed and may be written as an integer; for example, `-`
            // followed by `2` gives -2.0.
            builder.ErrorTolerance = ParseFloat();

            builder.RollRules = EmptyEnumerable<Tuple<ContractPeriod, RollRule>>.Instance;

            // A separator after the tolerance opens the roll-rules section; without one, the roll
            // rules stay empty.
            if (Next.Type == TokenType.EndOfStatement)
            {
                ++_position;
                builder.RollRules = ParseRollRules().ToList();
            }

            builder.Priorities = EmptyEnumerable<Tuple<string, int, bool>>.Instance;

            // Priorities and days-back always come as a pair. Once this separator is seen, both
            // are required.
            if (Next.Type == TokenType.EndOfStatement)
            {
                ++_position;
                builder.Priorities = ParsePriorities().ToList();
                Expect(TokenType.EndOfStatement);
                builder.DaysBack = ParseUnsignedInteger();
            }

            // Extrapolation stays at the builder's default unless a third optional separator is
            // present.
            if (Next.Type == TokenType.EndOfStatement)
            {
                ++_position;
                builder.Extrapolation = ParseExtrapolation();
            }

            Expect(TokenType.GroupEnd);

            // Only the prefixed form must end exactly here. The unprefixed caller, Parse, performs
            // its own end-of-formula check.
            if (includePrefix && _position != _tokens.Count)
            {
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
            }

            return new TermsCurveFormula(builder);
        }

        /// <summary>
        /// Interpolation is either a bare enum name, or a group that must name `Intraday` and
        /// supply a weekend-to-peak ratio, optionally followed by an ISO type.
        /// </summary>
        private void ParseInterpolation(TermsCurveFormulaBuilder builder)
        {
            if (Next.Type != TokenType.GroupBegin)
            {
                builder.Interpolation = ParseEnum<CurveInterpolation>();
                return;
            }

            // Steps past the opening group token that the check above peeked at.
            ++_position;
            builder.Interpolation = ParseEnum<CurveInterpolation>();
            Expect(TokenType.EndOfStatement);

            // The grouped form is accepted only for Intraday. Any other interpolation written
            // inside a group is a syntax error.
            if (builder.Interpolation != CurveInterpolation.Intraday)
            {
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
            }

            builder.WeekendToPeakRatio = ParseUnsignedFloat();

            if (Next.Type == TokenType.EndOfStatement)
            {
                ++_position;
                builder.IsoType = ParseEnum<CurveIsoType>();
            }

            Expect(TokenType.GroupEnd);
        }

        /// <summary>
        /// Terms are separated by value-separator tokens, and the list ends at the first statement
        /// separator. That separator is left unconsumed for the caller to expect.
        /// </summary>
        private IEnumerable<TermsCurveFormula.Term> ParseNodes()
        {
            while (true)
            {
                foreach (var term in ParseConcatenationOperand())
                {
                    yield return term;
                }

                if (Next.Type == TokenType.EndOfStatement)
                {
                    break;
                }

                Expect(TokenType.ValueSeparator);
            }
        }

        /// <summary>
        /// A list expands into zero or more terms, while any other operand yields exactly one term.
        /// </summary>
        private IEnumerable<TermsCurveFormula.Term> ParseConcatenationOperand()
        {
            return Next.Type == TokenType.ListBegin
                ? ParseList()
                : ParseTerm().AsEnumerable();
        }

        private TermsCurveFormula.Term ParseTerm()
        {
            if (Next.Type == TokenType.GroupBegin)
            {
                return ParseTuple();
            }
            else if (Next.Type == TokenType.Keyword && Next.Value == "chain")
            {
                return ParseChain();
            }

            return ParseTermOrPriceOverride();
        }

        private TermsCurveFormula.Term ParseTermOrPriceOverride()
        {
            return Next.Type == TokenType.Keyword && Next.Value == "override_price"
                ? ParsePriceOverride()
                : ParseSymbol();
        }

        /// <summary>
        /// Inside a list, terms are separated by statement separators rather than value separators.
        /// An empty list yields no terms but still consumes both brackets.
        /// </summary>
        private IEnumerable<TermsCurveFormula.Term> ParseList()
        {
            Expect(TokenType.ListBegin);

            if (Next.Type != TokenType.ListEnd)
            {
                yield return ParseTerm();

                while (Next.Type != TokenType.ListEnd)
                {
                    Expect(TokenType.EndOfStatement);
                    yield return ParseTerm();
                }
            }

            Expect(TokenType.ListEnd);
        }

        /// <summary>
        /// A tuple wraps a plain symbol, optionally with a price override. It then has three
        /// possible shapes: just the symbol, the symbol with an ISO period, or the symbol with a
        /// period type and a non-negative count plus an optional ISO period.
        /// </summary>
        private TermsCurveFormula.Term ParseTuple()
        {
            Expect(TokenType.GroupBegin);
            var symbol = ParseTermOrPriceOverride();
            var period = CurveNodePeriod.Automatic;
            var isoPeriod = CurveIsoPeriod.Automatic;

            // Immediate close: both the period and the ISO period stay Automatic.
            if (Next.Type == TokenType.GroupEnd)
            {
                ++_position;
            }
            else
            {
                Expect(TokenType.EndOfStatement);

                // An ISO keyword in the second slot means there is no node period. Only `onpeak`
                // and `offpeak`, in any case, qualify.
                if (Next.Type == TokenType.Keyword &&
                    _isoPeriods.TryGetValue(Next.Value, out isoPeriod) &&
                    isoPeriod != CurveIsoPeriod.Automatic)
                {
                    ++_position;
                }
                else
                {
                    // Period types accept enum names case-insensitively, plus the alias `gy` for
                    // GasYear.
                    var periodType = ParseCustom(ParseCurveNodePeriodType);
                    Expect(TokenType.EndOfStatement);
                    var count = ParseInteger();

                    // ParseInteger allows a sign, so a negative count is rejected here explicitly;
                    // for example, a type followed by `-1` throws.
                    if (count < 0)
                    {
                        throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                    }

                    period = new CurveNodePeriod(periodType, count);

                    // Once a separator follows the count, an ISO keyword is mandatory; any other
                    // token is an error.
                    if (Next.Type == TokenType.EndOfStatement)
                    {
                        ++_position;

                        if (Next.Type == TokenType.Keyword &&
                            _isoPeriods.TryGetValue(Next.Value, out isoPeriod) &&
                            isoPeriod != CurveIsoPeriod.Automatic)
                        {
                            ++_position;
                        }
                        else
                        {
                            throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                        }
                    }
                }

                Expect(TokenType.GroupEnd);
            }

            // Only a plain symbol, possibly carrying an override, may sit inside a tuple. A nested
            // tuple or a two-valued chain term is rejected.
            return symbol.Match(
                (name, isActive, priceOverride) =>
                    TermsCurveFormula.MakeTuple(symbol.Position, name, period, isoPeriod, isActive, priceOverride),
                (name, nodePeriod, nodeIsoPeriod, isActive, priceOverride) => throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage),
                (name, _) => throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage));
        }

        /// <summary>
        /// Parses `chain(` text `)` into a chain term with index 0. The position recorded is that
        /// of the text token, not the keyword.
        /// </summary>
        private TermsCurveFormula.Term ParseChain()
        {
            Expect(TokenType.Keyword, "chain");
            Expect(TokenType.GroupBegin);

            var position = Next.Position;
            var epexChainType = FormulaUtilities.Unescape(Expect(TokenType.Text));

            Expect(TokenType.GroupEnd);

            return TermsCurveFormula.MakeChain(position, epexChainType, 0);
        }

        /// <summary>
        /// Wraps one term and either sets its price or, with `empty`, deactivates it. Nested
        /// overrides combine: activity is ANDed, and the outer price wins when one is given.
        /// </summary>
        private TermsCurveFormula.Term ParsePriceOverride()
        {
            Expect(TokenType.Keyword, "override_price");
            Expect(TokenType.GroupBegin);

            var term = ParseTerm();

            Expect(TokenType.EndOfStatement);
            var isActive = true;
            double? priceOverride = null;

            // With `empty`, the price stays null, so the inner term's price is kept below.
            if (Next.Type == TokenType.Keyword && Next.Value == "empty")
            {
                ++_position;
                isActive = false;
            }
            else
            {
                priceOverride = ParseFloat();
            }

            Expect(TokenType.GroupEnd);

            // Trace for override_price(override_price("A", 5), empty): the inner call gives A as
            // active with price 5. The outer call has isActive false and price null, so the result
            // is A, inactive, price 5. Chain terms cannot be overridden.
            return term.Match(
                (name, prevIsActive, prevPriceOverride) =>
                {
                    var active = isActive && prevIsActive;
                    var price = priceOverride ?? prevPriceOverride;

                    return TermsCurveFormula.MakeSymbol(term.Position, name, active, price);
                },
                (name, period, isoPeriod, prevIsActive, prevPriceOverride) =>
                {
                    var active = isActive && prevIsActive;
                    var price = priceOverride ?? prevPriceOverride;

                    return TermsCurveFormula.MakeTuple(term.Position, name, period, isoPeriod, active, price);
                },
                (name, _) => throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage));
        }

        /// <summary>
        /// A symbol is either an escaped text literal or a bare identifier. A text literal may
        /// carry an index, and that index turns it into either an indexed symbol or a chain.
        /// </summary>
        private TermsCurveFormula.Term ParseSymbol()
        {
            if (Next.Type == TokenType.Text)
            {
                var position = Next.Position;
                var name = FormulaUtilities.Unescape(Expect(TokenType.Text));

                // Without an index, the unescaped text is used as the name exactly as written,
                // untrimmed.
                if (Next.Type != TokenType.IndexBegin)
                {
                    return TermsCurveFormula.MakeSymbol(position, name, true);
                }

                Expect(TokenType.IndexBegin);
                var index = ParseUnsignedInteger();

                // Indexing is not allowed on names that FormulaEntity recognises as formulas.
                if (index < 0 || FormulaEntity.IsFormula(name))
                {
                    throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                }

                TermsCurveFormula.Term result;

                // A `:` operator after the index makes a chain over the trimmed name starting at
                // that index, instead of an indexed symbol.
                if (Next.Type == TokenType.Operator && Next.Value == ":")
                {
                    Expect(TokenType.Operator);
                    result = TermsCurveFormula.MakeChain(position, name.Trim(), index);
                }
                else
                {
                    // Example: a name " Foo " with index 3 becomes the symbol "Foo<3>", trimmed
                    // and formatted with the invariant culture.
                    var symbol = string.Format(CultureInfo.InvariantCulture, "{0}<{1}>", name.Trim(), index);
                    result = TermsCurveFormula.MakeSymbol(position, symbol, true);
                }

                Expect(TokenType.IndexEnd);
                return result;
            }

            // Identifiers are taken verbatim and are always active. Any other token type fails
            // inside Expect.
            return TermsCurveFormula.MakeSymbol(Next.Position, Expect(TokenType.Identifier), true);
        }

        /// <summary>
        /// Roll rules are either the keyword `empty` or a list of groups. Each group holds a
        /// contract period, the rule's parameter keyword, a rule-definition token and the rule
        /// body.
        /// </summary>
        private IEnumerable<Tuple<ContractPeriod, RollRule>> ParseRollRules()
        {
            // `empty` yields no rules, so the caller's ToList produces an empty list.
            if (Next.Type == TokenType.Keyword && Next.Value == "empty")
            {
                ++_position;
                yield break;
            }

            Expect(TokenType.ListBegin);

            while (Next.Type != TokenType.ListEnd)
            {
                Expect(TokenType.GroupBegin);
                var period = ParseCustom(ParseContractPeriod);
                Expect(TokenType.EndOfStatement);
                var parameter = Expect(TokenType.Keyword);
                Expect(TokenType.RuleDefinition);
                // The group's closing token is consumed only when the next element is requested.
                // This is safe because ParseCurveCall drains the sequence with ToList before
                // reading further.
                yield return Tuple.Create(period, ParseRollRule(parameter));
                Expect(TokenType.GroupEnd);

                // Separators between groups are optional, so adjacent groups are also accepted.
                if (Next.Type == TokenType.EndOfStatement)
                {
                    ++_position;
                }
            }

            Expect(TokenType.ListEnd);
        }

        /// <summary>
        /// Each priority group holds an escaped symbol text, a non-negative day count and an
        /// optional boolean keyword. A missing flag means active.
        /// </summary>
        private IEnumerable<Tuple<string, int, bool>> ParsePriorities()
        {
            Expect(TokenType.ListBegin);

            while (Next.Type != TokenType.ListEnd)
            {
                Expect(TokenType.GroupBegin);
                var symbol = FormulaUtilities.Unescape(Expect(TokenType.Text));
                Expect(TokenType.EndOfStatement);
                var days = ParseUnsignedInteger();
                var isActive = true;

                if (Next.Type == TokenType.EndOfStatement)
                {
                    ++_position;
                    var text = Expect(TokenType.Keyword);

                    // bool.TryParse accepts `true` or `false` in any letter case; any other
                    // keyword is a syntax error.
                    if (!bool.TryParse(text, out isActive))
                    {
                        throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                    }
                }

                yield return Tuple.Create(symbol, days, isActive);
                Expect(TokenType.GroupEnd);

                if (Next.Type == TokenType.EndOfStatement)
                {
                    ++_position;
                }
            }

            Expect(TokenType.ListEnd);
        }

        /// <summary>
        /// Two forms are accepted. The grouped form is (Percent or Value, number). The bare form is
        /// Last, Seasonal or Trend, and its numeric value stays 0.0. Either form is followed by a
        /// required (Month, Quarter or Year, unsigned offset) group.
        /// </summary>
        private CurveExtrapolation ParseExtrapolation()
        {
            var type = ExtrapolationType.None;
            var extrapolationValue = 0.0;
            var period = ExtrapolationPeriod.Year;
            var extrapolationOffset = 1;

            if (Next.Type == TokenType.GroupBegin)
            {
                ++_position;

                if (!_extrapolationTypes.TryGetValue(Expect(TokenType.Keyword), out type))
                {
                    throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                }

                // Only the types that need a number may appear in the grouped form.
                if (type != ExtrapolationType.Percent && type != ExtrapolationType.Value)
                {
                    throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                }

                Expect(TokenType.EndOfStatement);

                extrapolationValue = ParseFloat();
                Expect(TokenType.GroupEnd);
            }
            else
            {
                if (!_extrapolationTypes.TryGetValue(Expect(TokenType.Keyword), out type))
                {
                    throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                }

                // Conversely, the types without a number may appear only bare; for example, a bare
                // `Percent` is rejected.
                if (type != ExtrapolationType.Last &&
                    type != ExtrapolationType.Seasonal &&
                    type != ExtrapolationType.Trend)
                {
                    throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                }
            }

            Expect(TokenType.EndOfStatement);

            Expect(TokenType.GroupBegin);

            // The initial Year and offset 1 are always overwritten, because this group is
            // mandatory.
            if (!_extrapolationPeriods.TryGetValue(Expect(TokenType.Keyword), out period))
            {
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
            }

            Expect(TokenType.EndOfStatement);

            extrapolationOffset = ParseUnsignedInteger();
            Expect(TokenType.GroupEnd);

            return new CurveExtrapolation(type, extrapolationValue, period, extrapolationOffset);
        }

        /// <summary>
        /// Parses a rule body recursively. The parameter keyword is the leaf, an end-of-period
        /// function wraps exactly one inner rule, and every other function takes an inner rule
        /// followed by its arguments.
        /// </summary>
        private RollRule ParseRollRule(string parameter)
        {
            var name = Expect(TokenType.Keyword);

            // Reaching the parameter name ends the recursion with an Input leaf, so every valid
            // rule bottoms out at the parameter.
            if (name == parameter)
            {
                return new Input();
            }

            RollRule result;
            Expect(TokenType.GroupBegin);

            // Trace, with parameter d: eomonth( adddays( d, -2 ) ) gives LastFunction(Month,
            // OffsetFunction(PrevDay, Input, 2)).
            if (_lastFunctions.TryGetValue(name, out var period))
            {
                result = new LastFunction(period, ParseRollRule(parameter));
            }
            else
            {
                // Function names are matched case-sensitively, so `AddDays` is rejected.
                switch (name)
                {
                    case "adddays":
                        result = ParseDay(parameter);
                        break;

                    case "addmonths":
                        result = ParseMonth(parameter);
                        break;

                    case "workday":
                        result = ParseWorkday(parameter);
                        break;

                    case "workday_prev":
                        result = ParsePrevWorkday(parameter);
                        break;

                    case "dayofweek":
                        result = ParseDayOfWeek(parameter);
                        break;

                    case "dayofweek_prev":
                        result = ParsePrevDayOfWeek(parameter);
                        break;

                    default:
                        throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
                }
            }

            Expect(TokenType.GroupEnd);
            return result;
        }

        private RollRule ParseDay(string parameter)
        {
            var inner = ParseRollRule(parameter);
            Expect(TokenType.EndOfStatement);
            var days = ParseInteger();
            var function = days >= 0 ? RollRuleFunction.Day : RollRuleFunction.PrevDay;
            // A negative offset flips the function to its Prev form and stores the magnitude; for
            // example, -2 gives PrevDay with 2. ParseInteger cannot produce int.MinValue, so
            // Math.Abs cannot overflow.
            return new OffsetFunction(function, inner, Math.Abs(days));
        }

        private RollRule ParseMonth(string parameter)
        {
            var inner = ParseRollRule(parameter);
            Expect(TokenType.EndOfStatement);
            var months = ParseInteger();
            var function = months >= 0 ? RollRuleFunction.Month : RollRuleFunction.PrevMonth;
            return new OffsetFunction(function, inner, Math.Abs(months));
        }

        /// <summary>
        /// Unlike adddays, the workday functions keep the signed count and do not flip direction.
        /// </summary>
        private RollRule ParseWorkday(string parameter)
        {
            var inner = ParseRollRule(parameter);
            Expect(TokenType.EndOfStatement);
            var days = ParseInteger();
            return new OffsetFunction(RollRuleFunction.Business, inner, days);
        }

        private RollRule ParsePrevWorkday(string parameter)
        {
            var inner = ParseRollRule(parameter);
            Expect(TokenType.EndOfStatement);
            var days = ParseInteger();
            return new OffsetFunction(RollRuleFunction.PrevBusiness, inner, days);
        }

        /// <summary>
        /// The day name is parsed case-insensitively. The final flag is true for the forward
        /// variant and false for dayofweek_prev.
        /// </summary>
        private RollRule ParseDayOfWeek(string parameter)
        {
            var inner = ParseRollRule(parameter);
            Expect(TokenType.EndOfStatement);
            var dayOfWeek = ParseEnum<DayOfWeek>();
            Expect(TokenType.EndOfStatement);
            var occurence = ParseInteger();
            return new DayOfWeekFunction(dayOfWeek, inner, occurence, true);
        }

        private RollRule ParsePrevDayOfWeek(string parameter)
        {
            var inner = ParseRollRule(parameter);
            Expect(TokenType.EndOfStatement);
            var dayOfWeek = ParseEnum<DayOfWeek>();
            Expect(TokenType.EndOfStatement);
            var occurence = ParseInteger();
            return new DayOfWeekFunction(dayOfWeek, inner, occurence, false);
        }

        /// <summary>
        /// Reads the current token's value regardless of its type. The cursor advances only on
        /// success.
        /// </summary>
        private T ParseEnum<T>() where T : struct
        {
            if (Enum.TryParse(Next.Value, true, out T result))
            {
                ++_position;
                return result;
            }

            throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
        }

        /// <summary>
        /// The delegate reports (matched, value). When it does not match, the value is ignored and
        /// the token is left in place before the throw.
        /// </summary>
        private T ParseCustom<T>(Func<string, Tuple<bool, T>> f)
        {
            var tuple = f(Next.Value);

            if (tuple.Item1)
            {
                ++_position;
                return tuple.Item2;
            }

            throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
        }


        /// <summary>
        /// `gy` is an alias for GasYear; otherwise, enum names are matched case-insensitively. The
        /// Year in the failure tuple is a placeholder that ParseCustom never returns.
        /// </summary>
        private Tuple<bool, ContractPeriod> ParseContractPeriod(string s)
        {
            if (string.Equals("gy", s, StringComparison.InvariantCultureIgnoreCase))
            {
                return Tuple.Create(true, ContractPeriod.GasYear);
            }

            return Enum.TryParse(s, true, out ContractPeriod result)
                ? Tuple.Create(true, result)
                : Tuple.Create(false, ContractPeriod.Year);
        }

        private Tuple<bool, CurveNodePeriodType> ParseCurveNodePeriodType(string s)
        {
            if (string.Equals("gy", s, StringComparison.InvariantCultureIgnoreCase))
            {
                return Tuple.Create(true, CurveNodePeriodType.GasYear);
            }

            return Enum.TryParse(s, true, out CurveNodePeriodType result)
                ? Tuple.Create(true, result)
                : Tuple.Create(false, CurveNodePeriodType.Year);
        }

        /// <summary>
        /// Integer tokens are accepted where a float is expected, because ParseUnsignedFloat falls
        /// back to ParseUnsignedInteger.
        /// </summary>
        private double ParseFloat()
        {
            return ParseSign() * ParseUnsignedFloat();
        }

        private int ParseInteger()
        {
            return ParseSign() * ParseUnsignedInteger();
        }

        /// <summary>
        /// No arithmetic operator means positive, and the token is not consumed. An arithmetic
        /// operator other than + or - is an error.
        /// </summary>
        private int ParseSign()
        {
            if (Next.Type != TokenType.ArithmeticOperator)
            {
                return 1;
            }

            if (Next.Value == "+")
            {
                ++_position;
                return 1;
            }

            if (Next.Value == "-")
            {
                ++_position;
                return -1;
            }

            throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
        }

        /// <summary>
        /// A Float token whose text fails invariant-culture parsing falls through to the integer
        /// parser, which then throws because the type is not Integer.
        /// </summary>
        private double ParseUnsignedFloat()
        {
            if (Next.Type == TokenType.Float && double.TryParse(Next.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                ++_position;
                return result;
            }

            return ParseUnsignedInteger();
        }

        /// <summary>
        /// Values outside the int range fail TryParse; for example, 3000000000 throws the syntax
        /// error rather than wrapping around.
        /// </summary>
        private int ParseUnsignedInteger()
        {
            if (Next.Type == TokenType.Integer && int.TryParse(Next.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            {
                ++_position;
                return result;
            }

            throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
        }

        /// <summary>
        /// Reading past the last token throws instead of returning a sentinel, so every lookahead
        /// at the end of input is a syntax error.
        /// </summary>
        private Token Next
        {
            get { return _position < _tokens.Count ? _tokens[_position] : throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage); }
        }

        /// <summary>
        /// Checks the current token against the predicate, then consumes it and returns its value.
        /// The cursor is left unchanged when the check fails.
        /// </summary>
        private string Expect(Func<Token, bool> expected)
        {
            if (!expected(Next))
            {
                throw new Exception<CurveFormulaExceptionArgs>(ErrorMessage);
            }

            var result = Next.Value;
            ++_position;
            return result;
        }

        private string Expect(TokenType type)
        {
            return Expect(token => token.Type == type);
        }

        private string Expect(TokenType type, string value)
        {
            return Expect(token => token.Type == type && token.Value == value);
        }
    }
}
