/*
 * Rewrites a formula string so that each symbol and quoted string in it is replaced by the symbol
 * a SymbolSearchFacet resolves it to. It returns a failure Result at the first name that does not
 * resolve. Resolve lexes the formula, then either hands a curve call to ResolveCurveCall, which
 * replaces only the call's terms by token position, or walks every token itself. Quoted strings go
 * through ResolveString, which unescapes them, recurses into Resolve for nested formulas and
 * re-escapes the outcome. Each lookup ends in ResolveSymbol, whose successful results fill a
 * per-instance dictionary that later calls reuse and ResolvedSymbols exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data.Curve;
using static QuadeRex.Functional.Lexer;

namespace Ellevo.Data
{
    internal class FormulaResolver
    {
        public IEnumerable<SymbolResolutionResult> ResolvedSymbols => _resolvedSymbols.Values;

        public async Task<Result<string>> Resolve(SymbolSearchFacet facet, string formula)
        {
            ExceptionHelpers.ThrowIfNull(facet, nameof(facet));

            if (string.IsNullOrEmpty(formula)) return Result.Failure<string>("Empty inline symbol is not allowed.");

            // Lexing keeps every token, so appending the token values below rebuilds the formula
            // except for the replaced parts.
            var tokens = Lex(formula).ToList();

            // Check for a "curve" formula...
            if (tokens.Skip(1).FirstOrDefault(token => !token.IsEmpty())?.Value == "curve" &&
                Curve.CurveFormulaParser.TryParseCurveCall(tokens, true, out var curve))
                return await ResolveCurveCall(facet, formula, tokens, curve);

            var result = new StringBuilder(formula.Length);
            foreach (var token in tokens)
            {
                // Stays null for token types other than Symbol and String, which are copied
                // unchanged.
                Result<string> resolved = null;
                if (token.Type == TokenType.Symbol)
                    resolved = await ResolveSymbol(facet, token.Value);
                else if (token.Type == TokenType.String) resolved = await ResolveString(facet, token.Value);

                if (resolved == null) result.Append(token.Value);
                else if (resolved.Ok) result.Append(resolved.Value);
                else return resolved;
            }

            return Result.Success(result.ToString());
        }

        private async Task<Result<string>> ResolveCurveCall(
            SymbolSearchFacet facet,
            string formula,
            List<Token> tokens,
            TermsCurveFormula curve)
        {
            var terms = new Dictionary<int, string>();

            // Resolve each of the terms...
            foreach (var term in curve.Terms)
            {
                // All three term shapes carry the symbol as their first value, and only that value
                // is resolved.
                var symbol = term.Match(
                    (symbol, _, _) => symbol,
                    (symbol, _, _, _, _) => symbol,
                    (symbol, _) => symbol);

                Result<string> resolved;
                // User-defined formula names go straight to symbol lookup. Other terms are treated
                // as quoted strings, which may themselves hold a nested formula.
                if (FormulaUtilities.IsUserDefinedFormula(symbol))
                    resolved = await ResolveSymbol(facet, symbol);
                else
                    resolved = await ResolveString(facet, symbol);

                if (resolved.Ok) terms[term.Position] = resolved.Value;
                else return resolved;
            }

            // Assemble the actual formula...
            var result = new StringBuilder(formula.Length);
            // A replacement is keyed by term position, so it stands in for the single token whose
            // Position matches. Every other token is copied as it is.
            foreach (var token in tokens)
                result.Append(terms.TryGetValue(token.Position, out var replacement)
                    ? replacement
                    : token.Value);

            return Result.Success(result.ToString());
        }

        private async Task<Result<string>> ResolveSymbol(SymbolSearchFacet facet, string value)
        {
            // We don't want to resolve predefined currency...
            if (PredefinedConversions.IsCurrency(value) ||
                PredefinedConversions.IsUnit(value)) return Result.Success(value);

            // Wait for the backing symbol search...
            SymbolResolutionResult result;
            // Only valid results are ever stored, so a cached entry is reused without waiting or
            // checking again.
            if (_resolvedSymbols.ContainsKey(value))
            {
                result = _resolvedSymbols[value];
            }
            else
            {
                result = facet.Resolve(value);
                // Waits for the search without throwing, so a failed search ends up on the invalid
                // path below instead of raising an exception.
                await result.WaitAsyncNoThrow();
            }

            // A null IsValidSymbol counts as invalid. Invalid results are not cached, so the same
            // name is searched again on a later call.
            if (result.IsValidSymbol.GetValueOrDefault())
            {
                _resolvedSymbols[value] = result;
                return Result.Success(result.Symbol);
            }

            return Result.Failure<string>($"Unknown symbol {value} found in formula.");
        }

        private async Task<Result<string>> ResolveString(SymbolSearchFacet facet, string value)
        {
            var unescaped = FormulaUtilities.Unescape(value);

            Result<string> resolved;
            if (FormulaEntity.IsFormula(unescaped))
                resolved = await Resolve(facet, unescaped);
            else
                resolved = await ResolveSymbol(facet, unescaped);

            // The resolved text is escaped again only on success; a failure passes through
            // unchanged.
            return resolved.Bind(resolved1 => Result.Success(FormulaUtilities.Escape(resolved1)));
        }

        /// <summary>
        /// Shared by all Resolve calls on this instance, including nested ones, so one name is
        /// searched at most once after it first resolves.
        /// </summary>
        private readonly Dictionary<string, SymbolResolutionResult> _resolvedSymbols = 
            new Dictionary<string, SymbolResolutionResult>();
    }
}
