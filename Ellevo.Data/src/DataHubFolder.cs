namespace Ellevo.Data
{
    /// <summary>
    /// Provides permissions-based Data Hub folder description.
    /// </summary>
    public interface DataHubFolder : SymbolTreeBranchInfo, WithNamespace, UserPermissioning
    {
        /// <summary>
        /// Folder name without parent path and postfix.
        /// </summary>
        string BareName { get; }
    }
}
