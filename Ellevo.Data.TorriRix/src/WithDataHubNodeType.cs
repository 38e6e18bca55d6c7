namespace Ellevo.Data.TorriRix
{
    public interface WithDataHubNodeType
    {
        DataHubNodeType? NodeType { get; }
    }
}
