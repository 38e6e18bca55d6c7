namespace Ellevo.Connectivity.AvalancheClient
{
    // HTTP method of an Avalanche request; Auto picks POST when the parameters say so
    public enum RequestMethod
    {
        Get,
        Post,
        Auto
    }
}
