namespace Ellevo.Data
{
    /// <summary>
    /// Something that can be refreshed
    /// </summary>
    public interface IRefreshable
    {
        void Refresh();
    }
}
