namespace Ellevo.Data
{
    /// <summary>
    /// A facet that provides the permissioned components
    /// </summary>
    public interface PermissionedComponentsFacet : ExchangesFacet
    {
        LiveMap<string, string> PermissionedComponents { get; }
    }
}
