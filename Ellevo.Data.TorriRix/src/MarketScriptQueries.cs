/*
 * Builds asynchronous formula and folder queries for a connection, plus small conversions used
 * around them. Each query method starts from an AvalancheQueries source, narrows it with equality
 * conditions on row fields and projects rows through a shared selector expression, so formulas,
 * tree leaves and folders are built the same way wherever they are queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal static partial class MarketScriptQueries
    {
        /// <summary>
        /// Matches on exact symbol equality, so formulaName must be the full symbol as it appears
        /// in rows.
        /// </summary>
        public static IAsyncQueryResult<UserDefinedFormulaInfo> GetFormula(IAvalancheConnection connection, string formulaName)
        {
            return AvalancheQueries
                .GetMarketScript(connection)
                .Where(row => row.Symbol == formulaName)
                .Select(__infoSelector);
        }

        public static IAsyncQueryResult<UserDefinedFormulaInfo> FindFormula(
            IAvalancheConnection connection,
            string searchString,
            UserDefinedFormulaSearchType formulaSearchType = UserDefinedFormulaSearchType.StartsWith,
            string marketScriptNamespace = null,
            bool includeNamespace = true)
        {
            // Every argument becomes an equality condition; the search type enum is compared by
            // its integer value, and a null namespace is compared against null.
            return AvalancheQueries
                .FindMarketScript(connection)
                .Where(row => row.Symbol == searchString)
                .Where(row => row.SearchType == (int)formulaSearchType)
                .Where(row => row.MarketScriptNamespace == marketScriptNamespace)
                .Where(row => row.IncludeNamespace == includeNamespace)
                .Select(__infoSelector);
        }

        public static IAsyncQueryResult<UserDefinedFormulaInfo> GetFormulas(IAvalancheConnection connection, Suid? parentFolderId)
        {
            // A null parentFolderId selects rows whose FolderSuid is null; IncludeNamespace is
            // always requested as true here.
            return AvalancheQueries
                .GetMarketScripts(connection)
                .Where(row => row.FolderSuid == parentFolderId)
                .Where(row => row.IncludeNamespace == true)
                .Select(__infoSelector);
        }

        public static IAsyncQueryResult<UserDefinedFormulaSymbolTreeLeaf> GetAllFormulas(IAvalancheConnection connection)
        {
            return AvalancheQueries
                .GetAllMarketScripts(connection)
                .Select(__leafSelector);
        }

        private static IEnumerable<object> GetAttributes(UserDefinedFormulaInfo formula)
        {
            // Returns null when the formula, its attributes or the NullIfEmpty result is null;
            // otherwise yields an anonymous Key/Value pair for each attribute with a non-empty
            // key.
            return formula?
                .Attributes?
                .ToList()
                .NullIfEmpty()?
                .Where(attribute => !string.IsNullOrEmpty(attribute.Key))
                .Select(x => new { x.Key, x.Value });
        }

        public static IAsyncQueryResult<UserDefinedFormulaFolderInfo> GetFolder(IAvalancheConnection connection, Suid? folderId)
        {
            return AvalancheQueries
                .GetMarketScriptFolder(connection)
                .Where(row => row.FolderSuid == folderId)
                .Select(__folderSelector);
        }

        public static IAsyncQueryResult<UserDefinedFormulaFolderInfo> GetFolders(IAvalancheConnection connection, Suid? parentFolderId)
        {
            return AvalancheQueries
                .GetMarketScriptFolders(connection)
                .Where(row => row.ParentSuid == parentFolderId)
                .Select(__folderSelector);
        }

        public static IAsyncQueryResult<UserDefinedFormulaFolderInfo> GetAllFolders(IAvalancheConnection connection)
        {
            return AvalancheQueries
                .GetAllMarketScriptFolders(connection)
                .Select(__folderSelector);
        }

        internal static int? VisibilityToInt(UserDefinedFormulaVisibility? visibility)
        {
            if (visibility == null)
                return null;

            return (int)visibility.Value;
        }

        internal static UserDefinedFormulaVisibility? VisibilityFromInt(int? visibility)
        {
            if (visibility == null)
                return null;

            // The cast accepts any int, so a number with no named member still yields an enum
            // value.
            return (UserDefinedFormulaVisibility)visibility.Value;
        }

        internal static Suid? GetFolderId(UserDefinedFormulaInfo withParentId, Suid? parentFolderId, bool isDirectRootChild)
        {
            // Precedence: an explicit parent id wins; otherwise a non-root child falls back to
            // OriginalParentId, then ParentId; a direct root child gets null. Example: (formula,
            // null, false) with OriginalParentId null and ParentId P returns P.
            if (parentFolderId != null)
                return parentFolderId;

            if (!isDirectRootChild)
                return withParentId?.OriginalParentId ?? withParentId?.ParentId;

            return null;
        }

        internal static string GetQualifiedFormulaName(UserDefinedFormulaInfo info)
        {
            // Returns the parsed SymbolName when TryParse yields a name, and the raw symbol
            // otherwise.
            if (info?.Symbol == null)
                return null;

            return UserDefinedFormulaName.TryParse(info.Symbol)?.SymbolName ?? info.Symbol;
        }

        internal static Suid? GetSuidLowercase(string guid)
        {
            // Lowercases with the invariant culture first, so differently cased spellings reach
            // FromString as the same string.
            return Suid.FromString(guid?.ToLowerInvariant());
        }

        /// <summary>
        /// Owner is passed as null, so the namespace is always the adornment-stripped
        /// MarketScriptNamespace; TableSupported becomes true only when it equals 1.
        /// </summary>
        private static readonly System.Linq.Expressions.Expression<Func<AvalancheKnownFields, UserDefinedFormulaSymbolTreeLeaf>>
            __leafSelector = (row) =>
                new UserDefinedFormulaLeaf(
                    GetNamespace(null, row.MarketScriptNamespace),
                    row.Definition,
                    row.SyntaxVersion,
                    row.MarketScriptVisibility,
                    row.TableSupported == 1,
                    row.Description,
                    row.FolderName,
                    row.FolderSuid,
                    row.FolderSuid,
                    row.ScriptId,
                    NodeAttributeProviders.MarketScript.SymbolAttributes)
                {
                    Symbol = row.Symbol
                };

        /// <summary>
        /// Reuses the leaf selector's body and parameters so formula infos are built exactly like
        /// tree leaves; Expression.Lambda checks the body type against UserDefinedFormulaInfo here,
        /// and since static initializers run in textual order this field must stay below
        /// __leafSelector.
        /// </summary>
        private static readonly System.Linq.Expressions.Expression<Func<AvalancheKnownFields, UserDefinedFormulaInfo>> __infoSelector =
            System.Linq.Expressions.Expression.Lambda<Func<AvalancheKnownFields, UserDefinedFormulaInfo>>(__leafSelector.Body, __leafSelector.Parameters);

        private static readonly System.Linq.Expressions.Expression<Func<AvalancheKnownFields, UserDefinedFormulaFolderInfo>> __folderSelector =
            row =>
                new UserDefinedFormulaFolder()
                {
                    Id = row.FolderSuid,
                    ParentId = row.ParentSuid,
                    Name = row.FolderName,
                    Description = row.Description
                };

        private static string GetNamespace(string owner, string nameSpace)
        {
            // A non-null owner is returned as is and the namespace is then ignored.
            return owner ?? UserDefinedFormulaName.StripNamespaceAdornment(nameSpace);
        }
    }
}
