namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Picks the one row of a result that a projection goes on from; false when there is none.
    /// </summary>
    public delegate bool AsyncQuerySingleResultSelector<S>(IAsyncQueryResult<S> source, out S match);
}
