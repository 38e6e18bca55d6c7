namespace Ellevo.Data
{
    /// <summary>
    /// Column of a history view.
    /// </summary>
    public interface HistoryViewColumnSpec : TabularViewColumnSpec
    {
    }
}
