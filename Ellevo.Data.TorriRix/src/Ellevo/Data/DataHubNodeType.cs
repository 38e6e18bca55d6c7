namespace Ellevo.Data
{
    /// <summary>
    /// Kind of a data hub symbol tree entry (server symbol type "CHAIN" or any other).
    /// </summary>
    public enum DataHubNodeType
    {
        Symbol,
        Chain
    }
}
