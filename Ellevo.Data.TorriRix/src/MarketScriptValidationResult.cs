/*
 * Converts a validation query's integer outcome into a nullable bool result, with the return value
 * separately marking success as true, server error as false and any other status as null.
 */
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    internal class MarketScriptValidationResult :
        SynchronizedResultFromAsyncQuery<bool?, int?>,
        UserDefinedFormulaOperationResult<bool?>
    {
        public MarketScriptValidationResult(IAsyncQueryResult<int?> query, bool autoDisposeQuery = true) : base(query, autoDisposeQuery)
        {
        }

        protected override bool? TryInterpretResultOverride(IAsyncQueryResult<int?> query, out bool? result)
        {
            switch (query.DownloadStatus)
            {
                case DownloadStatus.Success:
                    // An empty query or a null first value counts as 1, giving true; only a first
                    // value of 0 gives false.
                    result = (query.FirstOrDefault() ?? 1) != 0;
                    return true;

                case DownloadStatus.FailedWithServerError:
                    result = null;
                    return false;

                default:
                    result = null;
                    return null;
            }
        }
    }
}
