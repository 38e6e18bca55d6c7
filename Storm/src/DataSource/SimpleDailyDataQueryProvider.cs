/*
 * Builds a daily-bar query for one symbol and returns its asynchronous result. Symbols with a
 * calendar go through a script query built from a formula string. All other symbols go through a
 * direct GetDaily query filtered by lead/lag, ISO parameters, rollover and settle-for-close. Both
 * paths request query version 3. They then project the requested fields, keyed by the date part of
 * each timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using static Ellevo.Data.TorriRix.SymbolDataExtender;
using Ellevo.Data.TorriRix;
using QuadeRex.Collections;

namespace Storm.DataSource {
    internal sealed class SimpleDailyDataQueryProvider : IDailyDataQueryProvider {
        public void Dispose() {
        }

        public IAsyncQueryResult<FieldValues> Get(AsyncServerConnection connection, SymbolData symbolData, QueryDatesCondition datesCondition, string historicKeyField, IEnumerable<CustomField> fields, IEnumerable<FieldSpec> fieldSpecs) {
            IAsyncQuery<KnownFields> query;

            if (!String.IsNullOrEmpty(symbolData.Calendar)) {
                var conditions = ScriptRequestHelper.MakeConditionsList(symbolData, BarInterval.Day, datesCondition, ScriptRequestHelper.QueryVersionConditionString(3));
                // fieldSpecs is used only on this calendar path, where the historic key field is
                // merged with the spec keys; the direct query below ignores fieldSpecs.
                var fieldsToSend = EnumerableExtensions.Merge(historicKeyField, fieldSpecs.Select(field => field.Key));
                var formula = ScriptRequestHelper.MakeCalendarQueryString(ScriptRequestHelper.GetDailyRequest, fieldsToSend, conditions, symbolData.Calendar);
                query = QueryGenerators.MarketScriptQuery(connection).Async.Where(formula).OverrideSendFields("");
            } else {
                var querySymbol = symbolData.GetSymbolWithConversionFormula();
                query = QueryGenerators.GetDaily(connection).Async
                    .Where(row => row.PriceSymbol == querySymbol && row.DailyBarInterval == BarInterval.Day)
                    .WhereDatesCondition(datesCondition)
                    .WhereLeadLag(symbolData.LeadLag)
                    .WhereIsoParams(symbolData.IsoParams)
                    .WhereRollover(symbolData.Rollover)
                    .WhereSettleForClose(symbolData.SettleForClose)
                    .WhereQueryVersion(3);
            }

            // dt?.Date keeps null timestamps null and strips the time from the rest, so rows are
            // keyed by day.
            var asyncResult = query.Select(fields, historicKeyField, dt => dt?.Date);

            return asyncResult;
        }
    }
}
