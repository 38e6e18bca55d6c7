using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.DataSource
{
    /// <summary>
    /// Gives the query for the daily bars of a symbol over some dates.
    /// </summary>
    public interface IDailyDataQueryProvider : IDisposable
    {
        IAsyncQueryResult<FieldValues> Get(AsyncServerConnection connection, SymbolData symbolData, QueryDatesCondition datesCondition,
            string historicKeyField, IEnumerable<CustomField> fields, IEnumerable<FieldSpec> fieldSpecs);
    }
}
