/*
 * Manages local symbols in a folder tree: a branch adds name, id, parent id and description, and
 * the facet creates, modifies, renames, moves and deletes symbols and folders and edits folder
 * permissions. Each operation returns a LocalSymbolsOperationResult wrapping a nullable value.
 */
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Folder of the local symbols tree
    /// </summary>
    public interface LocalSymbolTreeBranch : SymbolTreeBranch, WithId, WithParentId, WithDescription
    {
        string Name { get; }
        bool CanCreateSymbol { get; }
    }

    /// <summary>
    /// A facet that manages local symbols and their folders
    /// </summary>
    public interface LocalSymbolsFacet : MarketConnection
    {
        bool LocalSymbolsSupported { get; }
        SymbolTreeBranch LocalSymbolsTreeRoot { get; }
        /// <summary>
        /// Parent folder ids default to null in CreateSymbol, MoveSymbol, CreateFolder and
        /// MoveFolder; symbols are addressed by name, folders by Suid.
        /// </summary>
        LocalSymbolsOperationResult<bool?> CreateSymbol(MarketSymbolInfo definition, Suid? parentFolderId = null);
        LocalSymbolsOperationResult<bool?> ModifySymbol(MarketSymbolInfo definition);
        LocalSymbolsOperationResult<bool?> RenameSymbol(string symbolName, string newSymbolName);
        LocalSymbolsOperationResult<bool?> MoveSymbol(string symbolName, Suid? newParentFolderId = null);
        LocalSymbolsOperationResult<bool?> DeleteSymbol(string symbolName, bool deleteAll = false);
        /// <summary>
        /// Returns the new folder's Suid, unlike the boolean results of the other operations.
        /// </summary>
        LocalSymbolsOperationResult<Suid?> CreateFolder(string folderName, string description = null, Suid? parentFolderId = null);
        LocalSymbolsOperationResult<bool?> RenameFolder(Suid folderId, string newFolderName);
        LocalSymbolsOperationResult<bool?> MoveFolder(Suid folderId, Suid? newParentFolderId = null);
        LocalSymbolsOperationResult<bool?> DeleteFolder(Suid folderId, bool deleteAll = false);
        /// <summary>
        /// Returns a disposable live list of path strings, so the caller disposes it.
        /// </summary>
        DisposableLiveList<string> GetLocalSymbolTreePath(string symbolName);
        LocalSymbolsOperationResult<LocalSymbolsAccessPermission[]> GetFolderPermissions(Suid folder);
        LocalSymbolsOperationResult<bool?> SetFolderPermission(Suid folder, LocalSymbolsAccessPermission permission);
        LocalSymbolsOperationResult<bool?> RemoveFolderPermission(Suid folder, string group);
    }
}
