using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The local curves tree: the curve roots and folders of a folder.
    /// </summary>
    internal static class LocalCurvesTreeQueries
    {
        public static IAsyncQueryResult<LocalSymbolLeaf> GetSymbols(IAvalancheConnection connection, Suid? folderId)
        {
            return AvalancheQueries.GetPdhSymbolTreeCurveSymbols(connection)
                .Where(row => row.FolderSuid == folderId)
                .Select(row => (LocalSymbolLeaf)new LocalLeaf
                {
                    Symbol = row.Symbol,
                    Description = row.Description,
                    ExchangeCode = row.ExchangeCode,
                    SecurityType = row.SecurityType,
                    FidGroup = row.FidGroup,
                    ParentId = row.FolderSuid,
                    NodeAttributes = NodeAttributeProviders.LocalCurves.CurveRootAttributes
                });
        }

        public static IAsyncQueryResult<SymbolTreeBranchInfo> GetFolders(IAvalancheConnection connection, Suid? parentFolderId)
        {
            return AvalancheQueries.GetPdhSymbolTreeCurveBranch(connection)
                .Where(row => row.ParentSuid == parentFolderId)
                .Select(row => (SymbolTreeBranchInfo)new LocalSymbolFolder(NodeAttributeProviders.LocalCurves.FolderAttributes)
                {
                    Id = row.FolderSuid,
                    ParentId = row.ParentSuid,
                    Name = row.FolderName,
                    Description = row.Description
                });
        }
    }
}
