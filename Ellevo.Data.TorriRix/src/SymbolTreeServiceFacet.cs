namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Lets the tree nodes hand the connection the roots of the user-defined subtrees they find.
    /// </summary>
    public interface SymbolTreeServiceFacet : MarketConnection
    {
        void SetUserDefinedSubTreeRoot(bool isCurveTreeMode, ISymbolTreeNode root);
    }
}
