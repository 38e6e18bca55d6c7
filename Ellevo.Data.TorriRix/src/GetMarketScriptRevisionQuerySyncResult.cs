/*
 * Adapts an asynchronous query for formula revisions into the synchronized revisions result type;
 * the constructor only forwards the query and the auto-dispose flag to the base.
 */
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    internal class GetMarketScriptRevisionQuerySyncResult :
        SynchronizedResultFromAsyncQuery<UserDefinedFormulaRevision>,
        GetUserDefinedFormulaRevisionsResult
    {
        public GetMarketScriptRevisionQuerySyncResult(IAsyncQueryResult<UserDefinedFormulaRevision> query, bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        {
        }
    }
}
