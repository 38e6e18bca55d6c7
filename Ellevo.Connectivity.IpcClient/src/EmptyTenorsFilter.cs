namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// What a forward curve does with tenors that have no value (<c>gv.includeemptytenors</c>).
    /// </summary>
    public enum EmptyTenorsFilter
    {
        Default = 0,
        None = 1,
        Show = 2,
        Hide = 3
    }
}
