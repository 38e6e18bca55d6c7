namespace Ellevo.Connectivity.AvalancheClient
{
    // Where a request parameter goes: Auto lets the request method decide
    public enum ParameterType
    {
        Auto,
        Url,
        Body
    }
}
