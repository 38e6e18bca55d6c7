namespace Ellevo.Data
{
    /// <summary>
    /// Specifies the requirements of a history view
    /// </summary>
    public interface HistoryViewSpec : TabularViewSpec<HistoryViewColumnSpec>
    {
        AggregationType AggregationType { get; }
    }

    /// <summary>
    /// Provides the history view spec
    /// </summary>
    public interface HistoryViewSpecProvider
    {
        SynchronizedResult<HistoryViewSpec> GetHistoryViewSpec();
    }
}
