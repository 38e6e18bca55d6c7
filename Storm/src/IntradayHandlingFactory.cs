/*
 * Supplies what intraday history storage needs. One IntradayChunkSource, built from the connection
 * and compression, is shared by every storage it makes. Dates are handled as full date-times, and
 * the today-bar date filter rejects every date.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm
{
    internal class IntradayHandlingFactory : IDataHandlingFactory<IntradayHistoryBar>
    {
        private IChunkSource<IntradayHistoryBar> _chunkSource;

        public IntradayHandlingFactory(AsyncServerConnection conn, int compression)
        {
            _chunkSource = new IntradayChunkSource(conn, compression);
        }

        public HistoryStorage<IntradayHistoryBar> MakeStorage(SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log)
        {
            return new IntradayStorage(_chunkSource, symbol, missingDataOptions, log);
        }

        public DateTimeFieldHandling DateTimeFieldHandling => DateTimeFieldHandling.DateTime;

        public Func<DateTime?, bool> TodayBarDateFilter => IntradayStorage.NoTodayFilter;

        public CombinedDates<IntradayHistoryBar> MakeCombinedDates(System.Collections.Generic.IEnumerable<HistoryStorage<IntradayHistoryBar>> storages)
        {
            // Uses the same always-false filter as the storages, so combined dates treat no date
            // as today's.
            return new IntradayCombinedDates(storages, IntradayStorage.NoTodayFilter);
        }
    }
}
