namespace Ellevo.Connectivity.AvalancheClient
{
    // Format of an Avalanche response, also the last segment of the request URL
    public enum RequestFormat
    {
        Csv,
        Xml,
        Json
    }
}
