/*
 * Factory contract that creates per-symbol history storage and combined-date views over several
 * storages, and exposes date-field handling and a filter for today's bar date.
 */
using System;
using System.Collections.Generic;
using Ellevo.Data;

namespace Storm
{
    public interface IDataHandlingFactory
    {
        HistoryStorage MakeStorage(SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log);
        CombinedDates MakeCombinedDates(IEnumerable<HistoryStorage> storages);

        DateTimeFieldHandling DateTimeFieldHandling { get; }
        Func<DateTime?, bool> TodayBarDateFilter { get; }
    }
}
