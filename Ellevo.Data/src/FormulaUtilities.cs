/*
 * Classifies symbol expressions as inline formulas or "@"-prefixed user-defined formulas,
 * normalizes and escapes formula names, and orders formulas and folders for display and search
 * results. Search results are ranked in stages: first by a match on the start of the symbol, then
 * by a substring match on the name, then by description. Within each stage, NamespaceCompare
 * breaks ties. NamespaceCompare puts the searched namespace first, then the owner's namespace, and
 * places "public" behind other namespaces. VisibilityCompare and ChooseUdfByVisibility add the
 * visibility enum as a further tie-breaker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Text;

namespace Ellevo.Data
{
    public static class FormulaUtilities
    {
        public const string UserDefinedFormulaPrefix = "@";
        public const string PublicNamespace = "public";
        public const string CompanyNamespace = "company";

        /// <summary>
        /// Only ASCII digits are trimmed, so "Price12" becomes "Price" and a name made entirely of
        /// digits, such as "123", becomes an empty string.
        /// </summary>
        private static readonly char[] _numbers = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        private const string Backslash = @"\";
        private const string Quote = "\"";
        private const string EscapedBackslash = @"\\";
        private const string EscapedQuote = @"\""";

        /// <summary>
        /// Comparer results: -1 puts x before y and 1 puts y before x under an ascending List.Sort.
        /// </summary>
        private const int XY = -1;
        private const int YX = 1;

        /// <summary>
        /// If the leaves of the formula tree are sorted by this comparer, then the formula with the smallest value of the
        /// comparer should be the user's free text search hit.
        /// </summary>
        private sealed class FormulaSearchResultsComparer : IComparer<UserDefinedFormulaSymbolTreeLeaf>
        {
            /// <summary>
            /// Holds the parsed search text: its SymbolName drives the prefix stage, its Name
            /// drives the substring stage and its Namespace drives the namespace tie-breaks.
            /// </summary>
            private readonly UserDefinedFormulaName _searchName;
            private readonly string _ownerNamespace;

            public FormulaSearchResultsComparer(UserDefinedFormulaName searchName, string ownerNamespace)
            {
                _searchName = searchName;
                _ownerNamespace = ownerNamespace;
            }

            /// <summary>
            /// A stage decides the order only with a non-zero result. If both the natural
            /// comparison and the namespace comparison give zero, the next stage decides, and
            /// descriptions are the final fallback. For example, if only x's symbol starts with the
            /// searched symbol name, x sorts first whatever its namespace; if both do, natural
            /// order decides and namespaces break a tie.
            /// </summary>
            public int Compare(UserDefinedFormulaSymbolTreeLeaf x, UserDefinedFormulaSymbolTreeLeaf y)
            {
                var symbolX = x.Symbol;
                var symbolY = y.Symbol;

                if (SymbolNameCompare(symbolX, symbolY, _searchName.SymbolName, out var result))
                {
                    if (result == 0) result = NamespaceCompare(x.Namespace, y.Namespace, _searchName.Namespace, _ownerNamespace);
                    if (result != 0) return result;
                }

                if (NameSubstringCompare(symbolX, symbolY, _searchName.Name, out result))
                {
                    if (result == 0) result = NamespaceCompare(x.Namespace, y.Namespace, _searchName.Namespace, _ownerNamespace);
                    if (result != 0) return result;
                }

                // StringNaturalCompare places null descriptions after non-null ones.
                return StringNaturalCompare(x.Description, y.Description);
            }

            /// <summary>
            /// The formula whose symbol starts with the searched name is the first.
            /// </summary>
            private static bool SymbolNameCompare(string x, string y, string symbolName, out int result)
            {
                // Null means neither string matched, which tells the caller to skip this stage;
                // GetValueOrDefault then reports 0.
                int? intermediateResult = null;

                if (x.CaseInsensitiveStartsWith(symbolName))
                {
                    if (y.CaseInsensitiveStartsWith(symbolName))
                        intermediateResult = NaturalStringComparer.Compare(x, y);
                    else
                        intermediateResult = XY;
                }
                else if (y.CaseInsensitiveStartsWith(symbolName))
                {
                    intermediateResult = YX;
                }

                result = intermediateResult.GetValueOrDefault();

                return intermediateResult.HasValue;
            }

            /// <summary>
            /// The formula with name that contains the searched name anywhere is second.
            /// </summary>
            private static bool NameSubstringCompare(string x, string y, string matchString, out int result)
            {
                int? intermediateResult = null;

                // The prefix length is passed as an extra argument to every substring check,
                // identically for x and y.
                if (x.CaseInsensitiveContainsSubstring(matchString, UserDefinedFormulaPrefix.Length))
                {
                    if (y.CaseInsensitiveContainsSubstring(matchString, UserDefinedFormulaPrefix.Length))
                        intermediateResult = NaturalStringComparer.Compare(x, y);
                    else
                        intermediateResult = XY;
                }
                else if (y.CaseInsensitiveContainsSubstring(matchString, UserDefinedFormulaPrefix.Length))
                {
                    intermediateResult = YX;
                }

                result = intermediateResult.GetValueOrDefault();

                return intermediateResult.HasValue;
            }
        }

        public sealed class FormulaFolderComparer : IComparer<UserDefinedFormulaFolderInfo>
        {
            private readonly string _ownerNamespace;

            public FormulaFolderComparer(string ownerNamespace) { _ownerNamespace = ownerNamespace; }

            public int Compare(UserDefinedFormulaFolderInfo x, UserDefinedFormulaFolderInfo y)
            {
                // Null folders sort after all non-null folders, and two nulls are equal.
                if (x == null) return y == null ? 0 : 1;
                if (y == null) return -1;

                // Negation reverses the whole order VisibilityCompare gives, namespace ranking
                // included. No search namespace is passed, so ranking starts at the
                // owner-namespace tier. Folders that still tie fall back to natural name order.
                var result = -VisibilityCompare(x.Namespace, y.Namespace, x.Visibility, y.Visibility, null, _ownerNamespace);
                if (result == 0) result = StringNaturalCompare(x.Name, y.Name);

                return result;
            }
        }

        public static bool IsFormulaType(this SymbolEntity entity) =>
            IsInlineFormula(entity) || IsUserDefinedFormula(entity);

        /// <summary>
        /// An entity counts as inline either by being a FormulaEntity or by being a
        /// SingleSymbolEntity whose expression passes FormulaEntity.IsFormula.
        /// </summary>
        public static bool IsInlineFormula(this SymbolEntity entity) =>
            entity is FormulaEntity || entity is SingleSymbolEntity singleSymbol && IsInlineFormula(singleSymbol.Expression);

        public static bool IsUserDefinedFormula(this SymbolEntity entity) =>
            entity is SingleSymbolEntity singleSymbol && IsUserDefinedFormula(singleSymbol.Expression);

        /// <summary>
        /// Null or empty symbols are never user-defined; any other string counts when it begins
        /// with "@", whatever follows.
        /// </summary>
        public static bool IsUserDefinedFormula(string symbol) =>
            !string.IsNullOrEmpty(symbol) && symbol.StartsWith(UserDefinedFormulaPrefix);

        public static bool IsInlineFormula(string expression) => FormulaEntity.IsFormula(expression);

        public static bool IsFormulaType(string expression) =>
            IsInlineFormula(expression) || IsUserDefinedFormula(expression);

        /// <summary>
        /// Because of the null-conditional call, a null entity returns null without checking
        /// expression; only with a non-null entity does a null expression throw.
        /// </summary>
        public static SymbolEntity GetUpdatedSymbolExpression(SymbolEntity entity, string expression) =>
            entity?.ReplaceExpression(expression ?? throw new ArgumentNullException(nameof(expression)));

        public static bool IsCurve(this UserDefinedFormulaInfo formula)
        {
            ExceptionHelpers.ThrowIfNull(formula, nameof(formula));

            // A missing attribute, or a value bool.TryParse rejects (anything but "true" or
            // "false", ignoring case and surrounding whitespace), yields false rather than an
            // error.
            if (!formula.TryGetAttributeValue("IS_CURVE", out var value)) return false;

            if (!bool.TryParse(value, out var isCurve)) return false;

            return isCurve;
        }

        public static string StripNamespace(string name)
        {
            // When the name does not parse, it is returned unchanged, namespace text included.
            var parsed = UserDefinedFormulaName.TryParse(name);

            return parsed.HasValue ? parsed.Value.SymbolName : name;
        }

        public static string StripNamespaceAndIncrements(string name)
        {
            var strippedName = StripNamespace(name);
            // Digits are trimmed after the namespace is removed, so only trailing digits of the
            // symbol name are dropped.
            var strippedNumbers = strippedName.TrimEnd(_numbers);

            return strippedNumbers;
        }

        public static string RemoveIncrements(string name)
        {
            // Unlike StripNamespaceAndIncrements, no namespace parsing happens here, and a null
            // name throws NullReferenceException.
            var strippedNumbers = name.TrimEnd(_numbers);

            return strippedNumbers;
        }

        public static string EnsureUdfPrefix(string str)
        {
            // Trims both ends, unlike EnsurePrefix, which trims only the start. A null input
            // throws here, while EnsurePrefix returns "@" alone.
            str = str.Trim();
            if (str.StartsWith(UserDefinedFormulaPrefix)) return str;
            return UserDefinedFormulaPrefix + str;
        }

        public static string Escape(string s)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, a"b\ becomes a\"b\\ before Enquote is
            // applied.
            return s.Replace(Backslash, EscapedBackslash).Replace(Quote, EscapedQuote).Enquote();
        }

        public static string Unescape(string s)
        {
            // Reverses Escape step by step in the opposite order: Unquote first, then escaped
            // quotes, then escaped backslashes.
            return s.Unquote().Replace(EscapedQuote, Quote).Replace(EscapedBackslash, Backslash);
        }

        public static string EnsurePrefix(string expression)
        {
            // A null expression yields the bare prefix "@".
            if (expression == null) return UserDefinedFormulaPrefix;

            var normalized = expression.TrimStart();
            if (normalized.StartsWith(UserDefinedFormulaPrefix)) return normalized;
            return UserDefinedFormulaPrefix + normalized;
        }

        public static string StripPrefix(string expression)
        {
            if (expression == null) return null;

            var normalized = expression.TrimStart();
            // Only one prefix character is removed, so "@@x" becomes "@x"; trailing whitespace is
            // kept.
            if (normalized.StartsWith(UserDefinedFormulaPrefix))
                return normalized.Substring(UserDefinedFormulaPrefix.Length);

            return normalized;
        }

        public static bool NamespaceEquals(string nameSpace1, string nameSpace2) =>
            StringComparer.OrdinalIgnoreCase.Equals(nameSpace1, nameSpace2);

        public static int? VisibilityFromNamespace(string nameSpace)
        {
            if (string.IsNullOrEmpty(nameSpace)) return null;
            // The checks are substring matches, not equality, and Company is tested first. Any
            // namespace containing "company" therefore maps to Company even if it also contains
            // "public", and every other non-empty namespace maps to Private.
            if (nameSpace.IndexOf(CompanyNamespace, StringComparison.OrdinalIgnoreCase) != -1)
                return (int)UserDefinedFormulaVisibility.Company;
            if (nameSpace.IndexOf(PublicNamespace, StringComparison.OrdinalIgnoreCase) != -1)
                return (int)UserDefinedFormulaVisibility.Public;

            return (int)UserDefinedFormulaVisibility.Private;
        }

        public static T ChooseUdfByVisibility<T>(
            T leaf1,
            T leaf2,
            string searchNamespace,
            string ownerNamespace)
            where T : class, UserDefinedFormulaInfo
        {
            // Reference equality handles the both-null and same-object cases before the
            // single-null checks.
            if (leaf1 == leaf2) return leaf1;
            if (leaf1 == null) return leaf2;
            if (leaf2 == null) return leaf1;

            var compare = VisibilityCompare(
                leaf1.Namespace,
                leaf2.Namespace,
                leaf1.Visibility,
                leaf2.Visibility,
                searchNamespace,
                ownerNamespace);

            // A tie keeps leaf1, so the first argument wins when namespaces and visibilities rank
            // equally.
            return compare <= 0 ? leaf1 : leaf2;
        }

        /// <summary>
        /// Sort formulas by their relevance to the searched name.
        /// </summary>
        /// <param name="formulas">formulas</param>
        /// <param name="searchName">name parsed from the search string</param>
        /// <param name="ownerNamespace">namespace of the formula owner</param>
        public static void SortFormulas(List<UserDefinedFormulaSymbolTreeLeaf> formulas, UserDefinedFormulaName searchName, string ownerNamespace)
        {
            if (formulas == null) throw new ArgumentNullException(nameof(formulas));
            // List.Sort is not stable, so formulas that compare as equal may end up in any
            // relative order.
            formulas.Sort(new FormulaSearchResultsComparer(searchName, ownerNamespace));
        }

        private static int StringNaturalCompare(string x, string y)
        {
            // Nulls sort after all non-null strings, and two nulls are equal.
            if (x == null)
            {
                return y == null ? 0 : 1;
            }

            if (y == null) return -1;

            return NaturalStringComparer.Compare(x, y);
        }

        /// <summary>
        /// Comparizon of a formulas "visibility" and/or destination in the formula tree.
        /// The visibility is only considered when the namespaces compare as equal.
        /// </summary>
        private static int VisibilityCompare(
            string namespaceX,
            string namespaceY,
            UserDefinedFormulaVisibility? visibilityX,
            UserDefinedFormulaVisibility? visibilityY,
            string searchNamespace,
            string ownerNamespace)
        {
            var result = NamespaceCompare(namespaceX, namespaceY, searchNamespace, ownerNamespace);

            // Visibility counts only when the namespace comparison ties and both values are
            // present and differ. Taking the sign of Y minus X makes the larger underlying value
            // sort first; for example, X at 1 and Y at 2 gives 1, which puts Y first.
            if (result == 0 &&
                visibilityX.HasValue &&
                visibilityY.HasValue &&
                visibilityY.Value != visibilityX.Value) result = Math.Sign(visibilityY.Value - visibilityX.Value);

            return result;
        }

        private static int NamespaceCompare(string x, string y, string searchNamespace, string ownerNamespace)
        {
            var result = 0;
            // First tier: a namespace equal to the searched namespace, ignoring case, sorts first;
            // a null namespace never matches here.
            if (searchNamespace != null)
            {
                if (x != null && x.CaseInsensitiveEquals(searchNamespace)) result = y != null && y.CaseInsensitiveEquals(searchNamespace) ? 0 : -1;
                else if (y != null && y.CaseInsensitiveEquals(searchNamespace)) result = 1;
            }

            if (result != 0) return result;

            // Second tier: the owner's namespace sorts first, and a null namespace counts as the
            // owner's.
            if (ownerNamespace != null)
            {
                if (x == null || x.CaseInsensitiveEquals(ownerNamespace))
                    result = (y == null || y.CaseInsensitiveEquals(ownerNamespace)) ? 0 : -1;
                else if (y == null || y.CaseInsensitiveEquals(ownerNamespace)) result = 1;
            }

            if (result != 0) return result;

            // Third tier: "public" sorts after any other namespace.
            if (x.CaseInsensitiveEquals(PublicNamespace)) result = y.CaseInsensitiveEquals(PublicNamespace) ? 0 : 1;
            else if (y.CaseInsensitiveEquals(PublicNamespace)) result = -1;

            if (result != 0) return result;

            // Remaining ties use the culture-sensitive String.Compare.
            return String.Compare(x, y);
        }

        public static SingleSymbolEntity ToSymbolEntity(UserDefinedFormulaInfo udf)
        {
            if (udf != null)
            {
                // Parses the symbol together with the formula's namespace and builds the entity
                // from SymbolName only; a null formula or a failed parse gives null.
                var parsed = UserDefinedFormulaName.TryParse(udf.Symbol, udf.Namespace);
                if (parsed.HasValue) return new SingleSymbolEntity(parsed.Value.SymbolName);
            }

            return null;
        }

        /// <summary>
        /// Private means Private visibility plus a namespace that is null or equals the owner's,
        /// ignoring case; a null formula throws NullReferenceException.
        /// </summary>
        public static bool IsPrivate(this UserDefinedFormulaInfo formula, string ownerNamespace) =>
            formula.Visibility == UserDefinedFormulaVisibility.Private && (formula.Namespace == null || formula.Namespace.CaseInsensitiveEquals(ownerNamespace));

        /// <summary>
        /// Requires both Public visibility and the literal "public" namespace, ignoring case;
        /// Public visibility with any other namespace returns false.
        /// </summary>
        public static bool IsPublic(this UserDefinedFormulaInfo formula) =>
            formula.Visibility == UserDefinedFormulaVisibility.Public && (formula.Namespace != null && formula.Namespace.CaseInsensitiveEquals(PublicNamespace));

        /// <summary>
        /// Same pattern as IsPublic, with Company visibility and the "company" namespace.
        /// </summary>
        public static bool IsCompany(this UserDefinedFormulaInfo formula) =>
            formula.Visibility == UserDefinedFormulaVisibility.Company && (formula.Namespace != null && formula.Namespace.CaseInsensitiveEquals(CompanyNamespace));

        /// <summary>
        /// True when either IsPublic or IsCompany holds.
        /// </summary>
        public static bool IsCorporateOrShared(this UserDefinedFormulaInfo formula) => IsPublic(formula) || IsCompany(formula);
    }
}
