namespace Ellevo.Connectivity.AvalancheClient
{
    public interface IRefreshableQueryResponse
    {
        void Refresh();
    }
}
