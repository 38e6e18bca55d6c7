/*
 * Intraday history storage that gives the base an always-false today filter, keeps date-times as
 * stored and compares dates with one IntradayDateComparer shared by all instances.
 */
using System;
using Ellevo.Data;
using Ellevo.Connectivity.IpcClient;

namespace Storm
{
    internal class IntradayStorage : HistoryStorage<IntradayHistoryBar>
    {
        public IntradayStorage(IChunkSource<IntradayHistoryBar> chunkSource, SymbolData symbol, MissingBarOptions missingDataOptions, ILogger log)
            : base(chunkSource, NoTodayFilter, symbol, missingDataOptions, log)
        {
        }

        /// <summary>
        /// Returns false for every date, null included.
        /// </summary>
        public static bool NoTodayFilter(DateTime? date)
        {
            return false;
        }

        private static readonly IntradayDateComparer _dateComparer = new IntradayDateComparer();

        protected override DateTime DenormalizeDateTime(DateTime dt)
        {
            return dt;
        }

        protected override IDateComparer DateComparer => _dateComparer;
    }
}
