using System;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    // The formula (UDF) operations: each answers one row for the formula or folder it changed, or the server's error.
    internal static partial class MarketScriptQueries
    {
        public static IAsyncQueryResult<UserDefinedFormulaInfo> GetAllCurveFormulas(IAvalancheConnection connection)
        {
            return AvalancheQueries
                .GetAllCurveFormulas(connection)
                .Select(__infoSelector);
        }

        /// <summary>
        /// The saved versions of a formula (query service GetMarketScriptRevisions), one row each.
        /// </summary>
        public static IAsyncQueryResult<UserDefinedFormulaRevision> GetFormulaRevisions(IAvalancheConnection connection, string formulaName)
        {
            return new AvalancheRequest<RevisionRow>(connection, "GetMarketScriptRevisions", RequestFormat.Csv, RequestMethod.Get, throwOnError: true)
                .Where(row => row.Symbol == formulaName)
                .Select(row => new UserDefinedFormulaRevision(row.Symbol, row.Description, row.Definition, row.DateModified, row.ModifiedBy));
        }

        private sealed class RevisionRow
        {
            [FieldUniqueId("symbol")] public string Symbol;
            [FieldUniqueId("description")] public string Description;
            [FieldUniqueId("definition")] public string Definition;
            [FieldUniqueId("dateModified")] public DateTime DateModified;
            [FieldUniqueId("modifiedBy")] public string ModifiedBy;
        }

        /// <summary>
        /// Evaluates the formula over the last day: the server refuses a formula it cannot read. One row, 1, when it can.
        /// </summary>
        public static IAsyncQueryResult<int?> ValidateFormula(AsyncServerConnection connection, UserDefinedFormulaInfo info)
        {
            var formula = info?.Definition;
            return QueryGenerators.MarketScriptQuery(connection).Async
                .Where(row => row.InlineFormula == formula && row.DaysBack == 1)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> CreateFormula(IAvalancheConnection connection, UserDefinedFormulaInfo formula, Suid? parentFolderId, bool overloadPublic)
        {
            var name = GetQualifiedFormulaName(formula);
            var definition = formula.Definition;
            var description = formula.Description;
            var visibility = VisibilityToInt(formula.Visibility);
            var ns = formula.Namespace;
            return AvalancheQueries.CreateMarketScript(connection)
                .Where(row => row.Symbol == name && row.Definition == definition && row.Description == description
                              && row.FolderSuid == parentFolderId && row.MarketScriptVisibility == visibility
                              && row.MarketScriptNamespace == ns && row.Override == overloadPublic)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> ModifyFormula(IAvalancheConnection connection, UserDefinedFormulaInfo formula, Suid? scriptId, Suid? parentFolderId, bool isDirectRootChild)
        {
            var name = GetQualifiedFormulaName(formula);
            var definition = formula.Definition;
            var description = formula.Description;
            var visibility = VisibilityToInt(formula.Visibility);
            var folderId = GetFolderId(formula, parentFolderId, isDirectRootChild);
            return AvalancheQueries.EditMarketScript(connection)
                .Where(row => row.Symbol == name && row.Definition == definition && row.Description == description
                              && row.FolderSuid == folderId && row.MarketScriptVisibility == visibility && row.ScriptId == scriptId)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> RenameFormula(IAvalancheConnection connection, string formulaName, string newFormulaName, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            var visibilityValue = VisibilityToInt(visibility);
            return AvalancheQueries.RenameMarketScript(connection)
                .Where(row => row.Symbol == formulaName && row.NewName == newFormulaName && row.MarketScriptVisibility == visibilityValue && row.ScriptId == scriptId)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> MoveFormula(IAvalancheConnection connection, string formulaName, Suid? newParentFolderId, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            var visibilityValue = VisibilityToInt(visibility);
            return AvalancheQueries.MoveMarketScript(connection)
                .Where(row => row.Symbol == formulaName && row.FolderSuid == newParentFolderId && row.MarketScriptVisibility == visibilityValue && row.ScriptId == scriptId)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> DeleteFormula(IAvalancheConnection connection, string formulaName, UserDefinedFormulaVisibility visibility, Suid? scriptId)
        {
            var visibilityValue = VisibilityToInt(visibility);
            return AvalancheQueries.DeleteMarketScript(connection)
                .Where(row => row.Symbol == formulaName && row.MarketScriptVisibility == visibilityValue && row.ScriptId == scriptId)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<Suid?> CreateFolder(IAvalancheConnection connection, string folderName, string description, Suid? parentFolderId, UserDefinedFormulaVisibility visibility)
        {
            var visibilityValue = VisibilityToInt(visibility);
            return AvalancheQueries.CreateMarketScriptFolder(connection)
                .Where(row => row.FolderName == folderName && row.Description == description && row.ParentSuid == parentFolderId && row.MarketScriptVisibility == visibilityValue)
                .Select(row => row.FolderSuid);
        }

        public static IAsyncQueryResult<Suid?> ModifyFolder(IAvalancheConnection connection, Suid folderId, string newFolderName, string newDescription)
        {
            Suid? id = folderId;
            return AvalancheQueries.EditMarketScriptFolder(connection)
                .Where(row => row.FolderSuid == id && row.NewName == newFolderName && row.Description == newDescription)
                .Select(row => row.FolderSuid);
        }

        public static IAsyncQueryResult<int?> RenameFolder(IAvalancheConnection connection, Suid folderId, string newFolderName)
        {
            Suid? id = folderId;
            return AvalancheQueries.RenameMarketScriptFolder(connection)
                .Where(row => row.FolderSuid == id && row.NewName == newFolderName)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> MoveFolder(IAvalancheConnection connection, Suid folderId, Suid? newParentFolderId)
        {
            Suid? id = folderId;
            return AvalancheQueries.MoveMarketScriptFolder(connection)
                .Where(row => row.FolderSuid == id && row.ParentSuid == newParentFolderId)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> DeleteFolder(IAvalancheConnection connection, Suid folderId, bool deleteAll)
        {
            Suid? id = folderId;
            return AvalancheQueries.DeleteMarketScriptFolder(connection)
                .Where(row => row.FolderSuid == id && row.DeleteAll == deleteAll)
                .Select(row => (int?)1);
        }
    }
}
