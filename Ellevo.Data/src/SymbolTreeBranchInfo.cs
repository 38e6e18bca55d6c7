namespace Ellevo.Data
{
    /// <summary>
    /// Folder of a symbol tree as the server describes it.
    /// </summary>
    public interface SymbolTreeBranchInfo : WithId, WithParentId, WithDescription, WithTableSupported, WithNodeAttributes
    {
        string Name { get; }
        System.Collections.Generic.HashSet<string> Exchanges { get; }
        System.Collections.Generic.HashSet<string> SecurityTypes { get; }
        System.Collections.Generic.HashSet<string> DataProviders { get; }
    }
}
