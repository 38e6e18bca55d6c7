/*
 * Adapts an asynchronous formula-info query into the synchronized result type expected by formula
 * lookups, adding no logic beyond the base class.
 */
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    internal class GetMarketScriptQuerySyncResult :
        SynchronizedResultFromAsyncQuery<UserDefinedFormulaInfo>,
        GetUserDefinedFormulaResult
    {
        public GetMarketScriptQuerySyncResult(IAsyncQueryResult<UserDefinedFormulaInfo> query, bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        { }
    }
}
