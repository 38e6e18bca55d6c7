using System;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The local (proprietary) symbols and their folders: browse, create, edit, rename, move, delete, and the groups
    /// that may use a folder. Each operation answers one row for what it changed, or the server's error.
    /// </summary>
    internal static class LocalSymbolsQueries
    {
        public static IAsyncQueryResult<LocalSymbolLeaf> GetSymbols(IAvalancheConnection connection, Suid? folderId)
        {
            return AvalancheQueries.GetSymbolsLocal(connection)
                .Where(row => row.FolderSuid == folderId)
                .Select(row => (LocalSymbolLeaf)new LocalLeaf
                {
                    Symbol = row.Symbol,
                    Description = row.Description,
                    ExchangeCode = row.ExchangeCode,
                    SecurityType = row.SecurityType,
                    ExchangeCurrency = row.Currency,
                    LotUnit = row.LotUnits,
                    ConversionFactor = row.ConversionFactor,
                    Underlier = row.Underlier,
                    FidGroup = row.FidGroup,
                    ParentId = row.FolderSuid
                });
        }

        public static IAsyncQueryResult<SymbolTreeBranchInfo> GetFolders(IAvalancheConnection connection, Suid? parentFolderId)
        {
            return AvalancheQueries.GetFoldersLocal(connection)
                .Where(row => row.ParentSuid == parentFolderId)
                .Select(row => (SymbolTreeBranchInfo)new LocalSymbolFolder(NodeAttributeProviders.LocalSymbols.FolderAttributes)
                {
                    Id = row.FolderSuid,
                    ParentId = row.ParentSuid,
                    Name = row.FolderName,
                    Description = row.Description
                });
        }

        public static IAsyncQueryResult<int?> CreateSymbol(IAvalancheConnection connection, MarketSymbolInfo definition, Suid? parentFolderId)
        {
            var (symbol, description, exchange, securityType, currency, lotUnits, conversionFactor, underlier, fidGroup) = Fields(definition);
            return AvalancheQueries.CreateSymbolLocal(connection)
                .Where(row => row.Symbol == symbol && row.Description == description && row.ExchangeCode == exchange && row.SecurityType == securityType
                              && row.Currency == currency && row.LotUnits == lotUnits && row.ConversionFactor == conversionFactor
                              && row.Underlier == underlier && row.FidGroup == fidGroup && row.FolderSuid == parentFolderId)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> EditSymbol(IAvalancheConnection connection, MarketSymbolInfo definition)
        {
            var (symbol, description, exchange, securityType, currency, lotUnits, conversionFactor, underlier, fidGroup) = Fields(definition);
            return AvalancheQueries.EditSymbolLocal(connection)
                .Where(row => row.Symbol == symbol && row.Description == description && row.ExchangeCode == exchange && row.SecurityType == securityType
                              && row.Currency == currency && row.LotUnits == lotUnits && row.ConversionFactor == conversionFactor
                              && row.Underlier == underlier && row.FidGroup == fidGroup)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> RenameSymbol(IAvalancheConnection connection, string symbolName, string newSymbolName)
            => AvalancheQueries.RenameSymbolLocal(connection).Where(row => row.Symbol == symbolName && row.NewName == newSymbolName).Select(row => (int?)1);

        public static IAsyncQueryResult<int?> MoveSymbol(IAvalancheConnection connection, string symbolName, Suid? newParentFolderId)
            => AvalancheQueries.MoveSymbolLocal(connection).Where(row => row.Symbol == symbolName && row.FolderSuid == newParentFolderId).Select(row => (int?)1);

        public static IAsyncQueryResult<int?> DeleteSymbol(IAvalancheConnection connection, string symbolName, bool deleteAll)
            => AvalancheQueries.DeleteSymbolLocal(connection).Where(row => row.Symbol == symbolName && row.DeleteAll == deleteAll).Select(row => (int?)1);

        public static IAsyncQueryResult<Suid?> CreateFolder(IAvalancheConnection connection, string folderName, string description, Suid? parentFolderId)
            => AvalancheQueries.CreateFolderLocal(connection)
                .Where(row => row.FolderName == folderName && row.Description == description && row.ParentSuid == parentFolderId)
                .Select(row => row.FolderSuid);

        public static IAsyncQueryResult<int?> RenameFolder(IAvalancheConnection connection, Suid folderId, string newFolderName)
        {
            Suid? id = folderId;
            return AvalancheQueries.RenameFolderLocal(connection).Where(row => row.FolderSuid == id && row.NewName == newFolderName).Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> MoveFolder(IAvalancheConnection connection, Suid folderId, Suid? newParentFolderId)
        {
            Suid? id = folderId;
            return AvalancheQueries.MoveFolderLocal(connection).Where(row => row.FolderSuid == id && row.ParentSuid == newParentFolderId).Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> DeleteFolder(IAvalancheConnection connection, Suid folderId, bool deleteAll)
        {
            Suid? id = folderId;
            return AvalancheQueries.DeleteFolderLocal(connection).Where(row => row.FolderSuid == id && row.DeleteAll == deleteAll).Select(row => (int?)1);
        }

        public static IAsyncQueryResult<LocalSymbolsAccessPermission> GetFolderPermissions(IAvalancheConnection connection, Suid folder)
        {
            Suid? id = folder;
            return AvalancheQueries.GetFolderGroupsLocal(connection)
                .Where(row => row.FolderSuid == id)
                .Select(row => new LocalSymbolsAccessPermission(row.Group, (LocalSymbolsAccessPermission.AccessPermission)row.PermissionType));
        }

        public static IAsyncQueryResult<int?> SetFolderPermission(IAvalancheConnection connection, Suid folder, LocalSymbolsAccessPermission permission)
        {
            Suid? id = folder;
            var group = permission.Entity;
            var permissionType = (int)permission.Permissions;
            return AvalancheQueries.AssignFolderToGroupLocal(connection)
                .Where(row => row.FolderSuid == id && row.Group == group && row.PermissionType == permissionType)
                .Select(row => (int?)1);
        }

        public static IAsyncQueryResult<int?> RemoveFolderPermission(IAvalancheConnection connection, Suid folder, string group)
        {
            Suid? id = folder;
            return AvalancheQueries.RemoveFolderFromGroupLocal(connection).Where(row => row.FolderSuid == id && row.Group == group).Select(row => (int?)1);
        }

        private static (string, string, string, string, string, string, double?, string, string) Fields(MarketSymbolInfo definition)
            => (definition.Symbol, definition.Description, definition.ExchangeCode, definition.SecurityType, definition.ExchangeCurrency,
                definition.LotUnit, definition.ConversionFactor, definition.Underlier, definition.FidGroup);
    }
}
