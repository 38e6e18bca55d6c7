/*
 * Adapts an asynchronous formula query into a synchronized result that, on success, keeps only
 * curve formulas.
 */
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    internal sealed class GetAllCurveFormulasSyncResult : SynchronizedResultFromAsyncQuery<UserDefinedFormulaInfo>
    {
        public GetAllCurveFormulasSyncResult(IAsyncQueryResult<UserDefinedFormulaInfo> query) : base(query, autoDisposeQuery: true)
        {
        }

        /// <summary>
        /// ToArray materializes the filtered rows once, so later enumeration does not re-evaluate
        /// the Where over the query.
        /// </summary>
        protected override IEnumerable<UserDefinedFormulaInfo> GetResultFromSuccess(IAsyncQueryResult<UserDefinedFormulaInfo> query) =>
            query.Where(r => r.IsCurve()).ToArray();
    }
}
