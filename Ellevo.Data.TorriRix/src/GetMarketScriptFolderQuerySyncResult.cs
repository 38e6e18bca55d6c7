/*
 * Supplies two folder-listing results under the same result interface: one backed by an
 * asynchronous folder query, and one that returns a fixed one-element list holding a folder
 * already known.
 */
using System.Collections.Generic;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal class GetMarketScriptFolderQuerySyncResult :
        SynchronizedResultFromAsyncQuery<UserDefinedFormulaFolderInfo>,
        GetUserDefinedFormulaFolderResult
    {
        public GetMarketScriptFolderQuerySyncResult(IAsyncQueryResult<UserDefinedFormulaFolderInfo> query, bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        { }
    }

    internal sealed class UdfRootAsyncResult : StaticSynchronizedResult<IEnumerable<UserDefinedFormulaFolderInfo>>,
                                               GetUserDefinedFormulaFolderResult
    {
        /// <summary>
        /// Wraps the single folder in an array so it fits the enumerable result type.
        /// </summary>
        public UdfRootAsyncResult(UserDefinedFormulaFolderInfo result)
            : base(new[] {result})
        {
        }
    }
}
