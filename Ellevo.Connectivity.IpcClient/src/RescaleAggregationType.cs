namespace Ellevo.Connectivity.IpcClient
{
    public enum RescaleAggregationType
    {
        Average = 0,
        First,
        Last,
        High,
        Low,
        Mid,
        Sum
    }
}
