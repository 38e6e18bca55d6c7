/*
 * Exposes a folder edit whose query yields a nullable Suid as a formula operation result,
 * forwarding everything to the folder edit base class.
 */
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal class MarketScriptFolderEditResult :
        FolderWithSuidEditResult,
        UserDefinedFormulaOperationResult<Suid?>
    {
        public MarketScriptFolderEditResult(IAsyncQueryResult<Suid?> query, bool autoDisposeQuery = true)
            : base(query, autoDisposeQuery)
        { }
    }
}
