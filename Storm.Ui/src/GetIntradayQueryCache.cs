/*
 * Caches intraday queries so that identical requests share one IAsyncQueryResult instead of each
 * going to GetIntradayQueryProvider. Get builds a QueryKey from every request argument and looks
 * it up in a dictionary. Only on a miss does it ask the wrapped provider and store the result.
 * Dispose empties the dictionary and disposes each cached query, and the _state flag makes that
 * happen once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.DataSource;

namespace Storm.Ui
{
    internal class GetIntradayQueryCache : IGetIntradayQueryProvider, IDisposable
    {
        /// <summary>
        /// Holds one query per distinct argument set. Entries are removed only by Dispose, so the
        /// cache grows with each new combination requested.
        /// </summary>
        private readonly Dictionary<QueryKey, IAsyncQueryResult<DateTime>> _queries;
        /// <summary>
        /// Performs the real requests on a cache miss. It is created here from the connection
        /// passed in.
        /// </summary>
        private readonly GetIntradayQueryProvider _provider;

        public GetIntradayQueryCache(AsyncServerConnection connection)
        {
            _provider = new GetIntradayQueryProvider(connection);
            _queries = new Dictionary<QueryKey, IAsyncQueryResult<DateTime>>();
        }

        /// <summary>
        /// Uses only the IPC connection of the set.
        /// </summary>
        public GetIntradayQueryCache(ConnectionSet connections)
            : this(connections.IpcConnection)
        {
        }

        public IAsyncQueryResult<DateTime> Get(string symbol,
                                               ISOParams isoParams,
                                               int? minutes,
                                               MissingBarOptions missingBarOptions,
                                               QuadeRex.Date? chartStartDate,
                                               QuadeRex.Date? chartStopDate,
                                               QuadeRex.TimeOfDay? chartStartTime,
                                               QuadeRex.TimeOfDay? chartStopTime)
        {
            // MissingBarOptions is set after construction because the QueryKey constructor has no
            // such parameter. It still takes part in Equals, so two requests that differ only in
            // it get separate queries.
            var key = new QueryKey(symbol,
                                   isoParams,
                                   minutes,
                                   chartStartDate,
                                   chartStopDate,
                                   chartStartTime,
                                   chartStopTime)
            {
                MissingBarOptions = missingBarOptions
            };

            // A hit returns the same object handed out earlier, so callers share it. For example,
            // two Get calls with the same symbol, interval and window return one query, and the
            // provider is asked once.
            if (!_queries.TryGetValue(key, out IAsyncQueryResult<DateTime> query))
            {
                query = _provider.Get(symbol,
                                                      isoParams,
                                                      minutes,
                                                      missingBarOptions,
                                                      chartStartDate,
                                                      chartStopDate,
                                                      chartStartTime,
                                                      chartStopTime);

                _queries.Add(key, query);
            }

            return query;
        }

        public void Dispose()
        {
            // Swaps _state from 0 to 1 atomically, so only the first Dispose call disposes the
            // queries; later calls read 1 and do nothing.
            if (Interlocked.CompareExchange(ref _state, 1, 0) == 0)
            {
                // Copies the values before clearing, so the loop still reaches every query after
                // the dictionary is emptied.
                ReadOnlyArray<IAsyncQueryResult<DateTime>> queries = _queries.Values.ToReadOnlyArray();
                _queries.Clear();

                for (int i = 0; i < queries.Length; ++i)
                {
                    queries[i].Dispose();
                }
            }
        }

        private int _state;

        /// <summary>
        /// Value key for the cache. Two keys are equal when symbol, ISO parameters, interval,
        /// dates, times and missing-bar options all match.
        /// </summary>
        private class QueryKey : IEquatable<QueryKey>
        {
            public string Symbol { get; }

            public ISOParams IsoParams { get; }

            public int? Interval { get; }

            public QuadeRex.Date? StartDate { get; }

            public QuadeRex.Date? StopDate { get; }

            public QuadeRex.TimeOfDay? StartTime { get; }

            public QuadeRex.TimeOfDay? StopTime { get; }

            public MissingBarOptions MissingBarOptions { get; set; }

            public QueryKey(string symbol,
                            ISOParams isoParams,
                            int? interval,
                            QuadeRex.Date? startDate,
                            QuadeRex.Date? stopDate,
                            QuadeRex.TimeOfDay? startTime,
                            QuadeRex.TimeOfDay? stopTime)
            {
                // Symbol is checked here because GetHashCode and Equals call methods on it without
                // further checks.
                symbol.ThrowIfNull(nameof(symbol));
                Symbol = symbol;
                IsoParams = isoParams;
                Interval = interval;
                StartDate = startDate;
                StopDate = stopDate;
                StartTime = startTime;
                StopTime = stopTime;
            }

            /// <summary>
            /// MissingBarOptions is left out of the hash. Keys that differ only in it share a hash,
            /// but Equals still keeps them apart, and keys that are equal always hash equally.
            /// </summary>
            public override int GetHashCode()
            {
                return QuadeRex.HashCodeUtils.Combine(Symbol.GetHashCode(),
                                                     IsoParams.GetHashCodeSafe(),
                                                     Interval.GetHashCodeSafe(),
                                                     StartDate.GetHashCodeSafe(),
                                                     StopDate.GetHashCodeSafe(),
                                                     StartTime.GetHashCodeSafe(),
                                                     StopTime.GetHashCodeSafe());
            }

            public override bool Equals(object obj)
            {
                return obj is QueryKey qk
                    && Equals(qk);
            }

            public bool Equals(QueryKey other)
            {
                // Nullable.Equals treats two nulls as equal and a null and a value as different,
                // so an absent bound matches only another absent bound.
                return Symbol.Equals(other.Symbol)
                    && Equals(IsoParams, other.IsoParams)
                    && Nullable.Equals(Interval, other.Interval)
                    && Nullable.Equals(StartDate, other.StartDate)
                    && Nullable.Equals(StopDate, other.StopDate)
                    && Nullable.Equals(StartTime, other.StartTime)
                    && Nullable.Equals(StopTime, other.StopTime)
                    && Equals(MissingBarOptions, other.MissingBarOptions);
            }
        }
    }
}
