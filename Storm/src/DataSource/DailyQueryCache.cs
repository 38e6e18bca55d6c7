/*
 * Caches daily-data query results so that repeated requests with equivalent parameters share one
 * asynchronous result. Get builds a QueryKey from the request and looks it up in a dictionary.
 * Only on a miss does it delegate to SimpleDailyDataQueryProvider and store what comes back.
 * QueryKey normalizes its inputs so that its hash and equality treat such requests as the same: a
 * blank historic key field becomes null, fields are sorted by name, and date-time bounds are
 * truncated to dates. Dispose empties the cache and disposes every stored result, so the results
 * handed out by Get belong to the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.DataSource {
    public sealed class DailyQueryCache : IDailyDataQueryProvider {
        private readonly SimpleDailyDataQueryProvider _dailyDataQueryProvider;
        private readonly AsyncServerConnection _connection;
        /// <summary>
        /// Entries are added on each miss and removed only by Dispose.
        /// </summary>
        private readonly Dictionary<QueryKey, IAsyncQueryResult<FieldValues>> _queries;

        public DailyQueryCache(AsyncServerConnection connection) {
            ExceptionHelpers.ThrowIfNull(connection, "connection");
            _connection = connection;
            _queries = new Dictionary<QueryKey, IAsyncQueryResult<FieldValues>>();
            _dailyDataQueryProvider = new SimpleDailyDataQueryProvider();
        }

        /// <summary>
        /// The connection argument is not used; every query runs on the connection given to the
        /// constructor. fieldSpecs is not part of the key, so calls that differ only in fieldSpecs
        /// get the result created by the first such call.
        /// </summary>
        public IAsyncQueryResult<FieldValues> Get(AsyncServerConnection connection, SymbolData symbolData, QueryDatesCondition datesCondition, string historicKeyField, IEnumerable<CustomField> fields, IEnumerable<FieldSpec> fieldSpecs) {
            var queryKey = new QueryKey(symbolData, datesCondition, historicKeyField, fields);
            IAsyncQueryResult<FieldValues> result;

            if (!_queries.TryGetValue(queryKey, out result)) {
                // Passes the key's normalized values rather than the raw arguments, so the stored
                // result matches what any later equal key would request.
                result = _dailyDataQueryProvider.Get(_connection, queryKey.Symbol, queryKey.DatesCondition, queryKey.HistoricKeyField, queryKey.Fields, fieldSpecs);
                _queries.Add(queryKey, result);
            }

            return result;
        }

        public void Dispose() {
            // Takes a snapshot of the values and clears the dictionary before disposing, so the
            // cache is already empty even if one result's Dispose throws partway through the loop.
            var queries = _queries.Values.ToReadOnlyArray();
            _queries.Clear();

            for (int i = 0; i < queries.Length; i++)
                queries[i].Dispose();
        }

        /// <summary>
        /// Hash and equality both work on effective dates, so, for example, a DateTimeRange running
        /// from 09:30 to 16:00 on one day is the same key as a DateRange covering that day.
        /// </summary>
        private sealed class QueryKey : IEquatable<QueryKey> {
            private readonly int _hash;
            public SymbolData Symbol { get; }
            public QueryDatesCondition DatesCondition { get; }
            public string HistoricKeyField { get; }
            public IEnumerable<CustomField> Fields { get; }

            public QueryKey(SymbolData symbolData, QueryDatesCondition datesCondition, string historicKeyField, IEnumerable<CustomField> fields) {
                ExceptionHelpers.ThrowIfNull(symbolData, "symbolData");
                ExceptionHelpers.ThrowIfNull(datesCondition, "datesCondition");
                this.Symbol = symbolData;
                this.DatesCondition = datesCondition;
                // Null, empty and whitespace-only names all become null, so they produce the same
                // key.
                this.HistoricKeyField = historicKeyField.NullIfWhiteSpace();
                // Sorting makes order irrelevant, so [Open, Close] and [Close, Open] give equal
                // keys. ToArray fixes the sequence so that the hash and SequenceEqual see the same
                // items; a null fields argument throws here.
                this.Fields = fields.OrderBy(f => f.Name).ToArray();

                int datesHash;
                var definition = datesCondition.Definition;

                // The hash uses the same truncated values as EffectivelyEquals, which keeps keys
                // that compare equal hashing alike.
                if (definition is QueryDatesCondition.DateRangeDefinition dateRange) {
                    var (from, to) = GetEffectiveDateRange(dateRange);
                    datesHash = HashCodeUtils.Combine(
                        from.GetHashCode(),
                        to.GetHashCode()
                        );
                } else {
                    // Any definition that is not a date range is cast to RecordsBackDefinition, so
                    // a different subtype fails with InvalidCastException here.
                    var (from, recordsBack) = GetEffectiveRecordsBack((QueryDatesCondition.RecordsBackDefinition)datesCondition.Definition);
                    datesHash = HashCodeUtils.Combine(
                        HashCodeUtils.GetHashCodeSafe(from),
                        recordsBack.GetHashCode()
                        );
                }

                // GetHashCodeNoField pairs with EqualsNoField in Equals, so symbols that differ
                // only in what those methods ignore land on the same key.
                _hash = HashCodeUtils.Combine(
                    symbolData.GetHashCodeNoField(),
                    datesHash,
                    HashCodeUtils.Combine(this.Fields),
                    HashCodeUtils.GetHashCodeSafe(HistoricKeyField)
                    );
            }

            /// <summary>
            /// A date-range definition never equals a records-back definition, even if both would
            /// return the same rows.
            /// </summary>
            private static bool EffectivelyEquals(QueryDatesCondition.ConditionDefinition a, QueryDatesCondition.ConditionDefinition b) {
                if (a is QueryDatesCondition.DateRangeDefinition dateRangeA && b is QueryDatesCondition.DateRangeDefinition dateRangeB) {
                    return GetEffectiveDateRange(dateRangeA).Equals(GetEffectiveDateRange(dateRangeB));
                }

                if (a is QueryDatesCondition.RecordsBackDefinition recordsA && b is QueryDatesCondition.RecordsBackDefinition recordsB) {
                    return GetEffectiveRecordsBack(recordsA).Equals(GetEffectiveRecordsBack(recordsB));
                }

                return false;
            }

            private static (Date from, Date to) GetEffectiveDateRange(QueryDatesCondition.DateRangeDefinition dateRangeDefinition) {
                if (dateRangeDefinition is QueryDatesCondition.DateRange dr)
                    return (dr.From, dr.To);

                if (dateRangeDefinition is QueryDatesCondition.DateTimeRange dtr)
                    // We truncate the dates to take only the Date part.
                    return ((Date)dtr.From, (Date)dtr.To);

                // A new range subtype must be added here, or building a key for it throws.
                throw new Exception("Unknown type " + dateRangeDefinition.GetType().FullName);
            }

            private static (Date? from, int recordsBack) GetEffectiveRecordsBack(QueryDatesCondition.RecordsBackDefinition recordsBackDefinition) {
                if (recordsBackDefinition is QueryDatesCondition.RecordsBackToDateRange recs1)
                    return (recs1.To, recs1.RecordsBack);

                if (recordsBackDefinition is QueryDatesCondition.RecordsBackToDateAndTimeRange recs2)
                    // We truncate the dates to take only the Date part.
                    return ((Date?)recs2.To, recs2.RecordsBack);

                throw new Exception("Unknown type " + recordsBackDefinition.GetType().FullName);
            }

            public override bool Equals(object obj) {
                return Equals(obj as QueryKey);
            }

            public override int GetHashCode() {
                return _hash;
            }

            public bool Equals(QueryKey other) {
                // Fields.SequenceEqual is order-sensitive, and this works only because both arrays
                // were sorted by name in the constructor.
                return other != null && Equals(HistoricKeyField, other.HistoricKeyField)
                       && EffectivelyEquals(this.DatesCondition.Definition, other.DatesCondition.Definition)
                       && this.Symbol.EqualsNoField(other.Symbol)
                       && Fields.SequenceEqual(other.Fields);
            }
        }
    }
}
