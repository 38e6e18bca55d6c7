namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// What the user may do with a symbol tree item.
    /// </summary>
    public enum PermissionType
    {
        None,
        ReadAndWrite
    }
}
