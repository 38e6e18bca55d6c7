/*
 * Loads the fields available for a symbol and wraps them in lookup collections. Table fields come
 * from the columns of an IPC table query filtered to the resolved symbol, with a fixed alias map
 * attached. Curve, daily and intraday fields all go through GetFieldsForAsync, which resolves the
 * symbol's field set, fetches the specs for the requested aggregation type and picks a default
 * spec. Every operation depends on the ConnectionSet given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion
{
    public class FieldLoader : IFieldLoader
    {
        private readonly ConnectionSet _connectionSet;

        public FieldLoader(ConnectionSet connectionSet)
        {
            ExceptionHelpers.ThrowIfNull(connectionSet, nameof(connectionSet));

            _connectionSet = connectionSet;
        }

        public async Task<FieldValueTypes> ResolveFieldValueTypes(IHistoryOptions options, CancellationToken cancellationToken)
        {
            // Delegates entirely to TableRefresher, passing the stored connection set.
            return await TableRefresher.ResolveFieldValueTypes(options, _connectionSet, cancellationToken);
        }

        public async Task<IFieldCollection<ResolvedField>> GetTableFieldsAsync(string symbol, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            // The caller's symbol is first resolved by the market connection, and the table query
            // filters on the resolved Symbol rather than the raw input.
            var symbolResolutionResult = _connectionSet.MarketConnection.Resolve(symbol);
            await symbolResolutionResult.WithCancellation(token);

            // The response is disposed when the block ends, but the collection's constructor
            // copies the columns into its dictionary inside the block, so the lazy Select is
            // consumed before disposal.
            using (var response = _connectionSet.IpcConnection.GetTable<KnownFields>(row => row.PriceSymbol == symbolResolutionResult.Symbol, true))
            {
                await response.WithCancellation(token);

                var tableStorage = response.Result;

                // Checked again after the query completes so a cancellation that arrives during
                // the wait stops the method before the collection is built.
                token.ThrowIfCancellationRequested();

                return new ResolvedFieldCollection(
                    tableStorage.Columns.Select(f => new ResolvedField(f.Name, f.Type)),
                    GetVeldeliaToTorriRixTableMapping());
            }
        }

        public async Task<IFieldCollection<FieldSpec>> GetCurveFieldsAsync(string symbol, CancellationToken token)
        {
            // The three public field getters differ only in the AggregationType they pass.
            return await GetFieldsForAsync(symbol, token, AggregationType.Curve);
        }

        public async Task<IFieldCollection<FieldSpec>> GetDailyHistoryFieldsAsync(string symbol, CancellationToken cancellationToken)
        {
            return await GetFieldsForAsync(symbol, cancellationToken, AggregationType.Daily);
        }

        public async Task<IFieldCollection<FieldSpec>> GetIntradayHistoryFieldsAsync(string symbol, CancellationToken cancellationToken)
        {
            return await GetFieldsForAsync(symbol, cancellationToken, AggregationType.Intraday);
        }

        private async Task<FieldSpecCollection> GetFieldsForAsync(
            string symbol,
            CancellationToken cancellationToken,
            AggregationType aggrType,
            IDictionary<string, string> aliases = null)
        {
            // The token is not passed to the resolver or the field fetch, so cancellation is
            // observed only before the work starts and after the fields arrive.
            cancellationToken.ThrowIfCancellationRequested();

            var fieldSet = FieldSetResolver.InitiateResolve(_connectionSet, symbol);
            var fields = await StormCustomFields.GetFieldsByFieldSet(
                fieldSet,
                aggrType);

            cancellationToken.ThrowIfCancellationRequested();

            // The default spec is chosen from the same field set, using the query-support and
            // primary-status values derived from the aggregation type; it can be null.
            FieldSpec? defaultSpec = FieldSetHelper.GetDefaultSpecFor(
                fieldSet,
                aggrType.AsFieldQueryTypeSupport(),
                aggrType.AsFieldPrimaryStatus());

            return new FieldSpecCollection(fields.Fields, defaultSpec, aliases);
        }

        private IDictionary<string, string> GetVeldeliaToTorriRixTableMapping()
        {
            return __gcbToMvTableFields;
        }

        /// <summary>
        /// Alias-to-field-name pairs shared by every loader and handed directly to each table
        /// collection. Several aliases can target one name. Entries whose target is not a column
        /// still become aliases, which resolve to a default field after a logged warning.
        /// </summary>
        private static readonly Dictionary<string, string> __gcbToMvTableFields =
            new Dictionary<string, string>
            {
                { "Absolute Tenors", "Absolute" },
                { "AbsoluteTenor", "Absolute" },
                { "StatusInformation", "Status Information" },
                { "Failed Status", string.Empty },
                { "FailedColumn", string.Empty },
                { "Plausible Status", string.Empty },
                { "PlausibleColumn", string.Empty },
                { "Start Date", "Start" },
                { "End Date", "End" },
                { "PriceType", "Price Type" },
                { "Compliance", "Fair Value Compliance" },
                { "ComplianceColumn", "Fair Value Compliance" }
            };
   }
}
