using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The history view specs of field sets, and the field subsets they were built for.
    /// </summary>
    internal interface IHistoryViewSpecCache
    {
        SynchronizedResult<HistoryViewSpec> GetViewSpec(HistoryViewSpecKey viewSpecKey, SyncContextKey syncContext);
        FieldSubsetInfo GetOrAddFieldSetInfo(HistoryViewSpecKey viewSpecKey, IEnumerable<FieldWithSpec> fields);
    }
}
