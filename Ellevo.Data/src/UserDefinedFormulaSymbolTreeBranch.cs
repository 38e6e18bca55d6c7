namespace Ellevo.Data
{
    /// <summary>
    /// Folder of the user defined formula tree as a branch of the symbol tree.
    /// </summary>
    public interface UserDefinedFormulaSymbolTreeBranch : SymbolTreeBranch, UserDefinedFormulaFolderInfo
    {
        /// <summary>
        /// Name of the folder (both a branch and a folder have one).
        /// </summary>
        new string Name { get; }

        /// <summary>
        /// Visibility of the folder (both a branch and a folder have one).
        /// </summary>
        new UserDefinedFormulaVisibility? Visibility { get; }

        /// <summary>
        /// Exchanges, security types and data providers of the folder (both a branch and a folder have them).
        /// </summary>
        new System.Collections.Generic.HashSet<string> Exchanges { get; }
        new System.Collections.Generic.HashSet<string> SecurityTypes { get; }
        new System.Collections.Generic.HashSet<string> DataProviders { get; }
    }
}
