/*
 * Turns the integer-valued outcome of a formula operation query into a nullable bool and, on
 * success, can refresh a live formula collection supplied through an optional getter.
 */
using System;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    internal class MarketScriptQuerySyncResult :
        SynchronizedResultFromAsyncQuery<bool?, int?>,
        UserDefinedFormulaOperationResult<bool?>
    {
        private readonly Func<LiveCollectionProxy> _allFormulasGetter;

        public MarketScriptQuerySyncResult(IAsyncQueryResult<int?> query,
                                           Func<LiveCollectionProxy> allFormulasGetter = null,
                                           bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        {
            _allFormulasGetter = allFormulasGetter;
        }

        protected override bool? TryInterpretResultOverride(IAsyncQueryResult<int?> query, out bool? result)
        {
            // Success gives true and refreshes the collection when the getter and what it returns
            // are non-null; a server error gives false; any other status gives null, and that same
            // value is returned.
            switch (query.DownloadStatus)
            {
                case DownloadStatus.Success:
                    result = true;
                    _allFormulasGetter?.Invoke()?.Refresh();
                    break;

                case DownloadStatus.FailedWithServerError:
                    result = false;
                    break;

                default:
                    result = null;
                    break;
            }

            return result;
        }
    }
}
