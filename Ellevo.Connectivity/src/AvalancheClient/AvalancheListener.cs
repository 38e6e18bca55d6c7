namespace Ellevo.Connectivity.AvalancheClient
{
    public interface AvalancheListener
    {
        void OnUserCredentialsNeeded();
    }
}
