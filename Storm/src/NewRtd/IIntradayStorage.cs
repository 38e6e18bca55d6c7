using System.Collections.Generic;
using Ellevo.Data;

namespace Storm.NewRtd
{
    /// <summary>
    /// Keeps one series per key while it has users.
    /// </summary>
    internal interface IIntradayStorage<TSymbol, TSeriesKey, TSeries>
    {
        IEnumerable<TSeries> AllSeries { get; }

        TSeriesKey MakeSeriesKey(TSymbol symbol, int compression, MissingBarOptions missingBarOptions);

        TSeries GetOrAdd(TSeriesKey key);

        bool Remove(TSeriesKey key);
    }
}
