/*
 * Yields trading dates for a symbol from newest to oldest, starting at an optional end date,
 * through an async enumerator. MoveNextAsync pulls dates in chunks of ChunkSize from a
 * daily-records query over the data source's IPC connection. It walks each chunk from its last
 * element down to index 0, then requests the next chunk ending the day before the chunk's first
 * date. A chunk with fewer rows than requested is the last one. If the first query fails with one
 * of three known exceptions, the enumerator switches to calendar mode for good and steps back one
 * day on every call without end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.DataSource;
using Storm.NewRtd;

namespace Storm.NewRtd
{
    internal class ActiveDaysFetcher : IAsyncEnumerator<Date>
    {
        private readonly DateTime? _dateTo;

        /// <summary>
        /// True while dates come from the query; false after the first query failed, after which
        /// _arr holds one date that is moved back in place.
        /// </summary>
        private bool _usingDaily;
        private Date[] _arr;
        /// <summary>
        /// Index into _arr of the date Current reads; it moves from the end of the chunk toward 0.
        /// </summary>
        private int _index;
        /// <summary>
        /// Set when the last query returned fewer rows than ChunkSize, or when a later query
        /// failed; no further chunk is fetched after that.
        /// </summary>
        private bool _isLastChunk;

        Date IAsyncEnumerator<Date>.Current => (Date)Current;

        public string Symbol { get; }
        public int ChunkSize { get; }
        /// <summary>
        /// Valid only after MoveNextAsync has returned true.
        /// </summary>
        public DateTime Current => (DateTime)_arr[_index];

        public ActiveDaysFetcher(string symbol, Date? dateTo, int chunkSize = 10)
        {
            // Chunk sizes outside 1 to 2000 are rejected by the helper.
            ExceptionHelpers.ThrowIfOutOfRange(chunkSize, nameof(chunkSize), 1, 2000);
            Symbol = symbol;
            ChunkSize = chunkSize;
            _dateTo = (dateTo == null) ? (DateTime?)null : (DateTime)dateTo.Value;
            _usingDaily = true;
        }

        public async ValueTask<bool> MoveNextAsync()
        {
            if (!_usingDaily)
            {
                // Calendar mode: with dateTo 10 March the calls yield 10 March, 9 March, 8 March
                // and so on, and this branch never returns false.
                _arr[0] = _arr[0].AddDays(-1);
                return true;
            }

            if (_arr == null)
            {
                try
                {
                    var tuple = await GetDailyRecordsAsync(_dateTo, ChunkSize);
                    _arr = tuple.records;
                    _isLastChunk = tuple.isLastChunk;
                }
                catch (Exception ex) when (ex is AsyncQueryException || ex is DownloadStatusErrorException || ex is SynchronizationStatusErrorException)
                {
                    _usingDaily = false;
                    _index = 0;
                    // Without dateTo the fallback starts at the local current time converted to
                    // Date.
                    _arr = new[] { (Date)(_dateTo != null ? _dateTo.Value : DateTime.Now) };
                    return true;
                }
                // The walk goes from the end to index 0, and the next chunk is requested before
                // _arr[0], so _arr[0] is treated as the oldest date. An empty first chunk ends the
                // enumeration at once.
                _index = _arr.Length - 1;
                return _arr.Length != 0;
            }
            else
            {
                var index = _index - 1;
                if (index < 0)
                {
                    if (_isLastChunk)
                    {
                        return false;
                    }
                    var firstRecord = _arr[0];
                    try
                    {
                        // Example: with ChunkSize 10, after yielding _arr[9] down to _arr[0], the
                        // next query ends the day before _arr[0]. If it returns 7 rows, that chunk
                        // is the last and the enumeration stops after those 7.
                        var tuple = await GetDailyRecordsAsync((DateTime)firstRecord.AddDays(-1), ChunkSize);
                        _arr = tuple.records;
                        _isLastChunk = tuple.isLastChunk;
                    }
                    catch (Exception ex) when (ex is AsyncQueryException || ex is DownloadStatusErrorException || ex is SynchronizationStatusErrorException)
                    {
                        // A failure on a later chunk ends the enumeration quietly instead of
                        // falling back to calendar mode.
                        _isLastChunk = true;
                        return false;
                    }
                    _index = _arr.Length - 1;
                    return _arr.Length != 0;
                }
                else
                {
                    _index = index;
                    return true;
                }
            }
        }


        public ValueTask DisposeAsync() => default;

        /// <summary>
        /// Returns the chunk and whether the query returned fewer rows than daysBack. The row count
        /// includes rows that ProcessResponse drops, so filtering alone does not mark the last
        /// chunk.
        /// </summary>
        private async Task<(Date[] records, bool isLastChunk)> GetDailyRecordsAsync(DateTime? dateTime, int daysBack)
        {
            var connection = await DataSourceManager.Instance.GetConnection();
            var endSpot = connection.IpcConnection;

            // Without a date the query is limited only by symbol and daysBack; with one, it also
            // matches the stop date and the time of day taken from dateTime.
            Expression<Func<KnownFields, bool>> GetPredicate(int daysBack)
            {
                if (dateTime != null)
                {

                    var stopDate = new Date(dateTime.Value);
                    var stopDateTime = dateTime.Value;
                    var stopTime = TimeOfDay.From(ref stopDateTime);
                    return row =>
                        row.PriceSymbol == Symbol &&
                        row.ChartStopDate == stopDate &&
                        row.ChartStopTime == stopTime &&
                        row.DaysBack == daysBack;
                }
                else
                {
                    return row =>
                        row.PriceSymbol == Symbol &&
                        row.DaysBack == daysBack;
                }
            }

            AsyncQueryResult<DateTime?> dateTask = QueryGenerators
                .GetDaily(endSpot)
                .Async
                .Where(GetPredicate(daysBack))
                .Select(row => row.TradeDateTimeUtc);

            (IEnumerable<Date> dates, int count) = ProcessResponse(await dateTask, dateTime);

            return (dates.ToArray(), count < daysBack);
        }

        /// <summary>
        /// Drops null dates and dates after lastDate, with no limit when lastDate is null, but
        /// counts every row, so count can exceed the number of dates returned. A null sequence
        /// gives no dates and a count of 0.
        /// </summary>
        private static (IEnumerable<Date> dates, int count) ProcessResponse(IEnumerable<DateTime?> dates, DateTime? lastDate)
        {
            var result = new List<Date>();
            int count = 0;
            DateTime maxDate = lastDate ?? DateTime.MaxValue;
            foreach (var d in dates ?? EmptyEnumerable<DateTime?>.Instance)
            {
                if (d.HasValue && d.Value <= maxDate)
                {
                    result.Add(new Date(d.Value));
                }
                count++;
            }

            return (result, count);
        }

    }
}
