/*
 * Gives a market connection its field-set, history-preview, live-table, calendar,
 * symbol-information, curve-builder favourite and native-frequency services by delegating to
 * shared caches and to queries on the _connection and _avalancheConnection members. Each cached
 * lookup builds a key, asks a cache for an existing entry and supplies a factory that builds the
 * entry on a miss, passing the cache's release callbacks to it. Most lookups capture
 * SyncContextKey.Current at call time. Server replies in JSON are parsed into stable or error
 * synchronization statuses. The chat connection is torn down by clearing the hub first and then
 * disposing the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data.CurveBuilderLink;

namespace Ellevo.Data.TorriRix {
    public partial class GvIpcMarketConnection : MarketConnection, IDisposable, WrappableMarketConnection,
        TimeSeriesFacet, SymbolTreeFacet, SymbolSearchFacet, CredentialsFacet, CredentialsProviderFacet,
        ChangePasswordFacet, AuthTokenProviderFacet, IdentityProviderFacet,
        SymbolTreeServiceFacet, UnitFacet, OptionChainModelFacet, ProductIdFacet,
        UserDefinedSymbolsFacet, LiveExchangeRateSourceListFacet, CurveFacet, ServerConnectionFacet, StatusFacet,
        QuoteFacet, DynamicQuoteFacet, NewsFacet, PriceFormatFacet, OptionAnalyticsFacet, OptionChainAnalyticsFacet,
        SymbolChainFacet, RootSymbolsFacet, AlertsFacet, AvalancheListener, TimeZonesFacet, PermissionedComponentsFacet,
        ExchangesFacet, DataProvidersFacet, BroadcastMessageFacet, IBroadcastMessageListener, AsyncServerConnectionListener,
        QuoteChainFacet, VolumeAtPriceFacet, DataHubSymbolsFacet,
        ICredentialsExpirationListener, IServerUnreachabilityListener, LocalSymbolsFacet, UploadPriceFacet, ChatFacet,
        HolidaysFacet, FieldSetFacet, HistoryPreviewFacet, LiveTableFacet, SymbolPropertiesFacet, CalendarsFacet,
        DataHubChainFacet, DataHubMetadataFacet, CurveBuilderFavoritesFacet, ExchangesAndDataProvidersFacet,
        ConnectionInfoFacet, NativeFrequencyFacet{

        /// <summary>
        /// Adapts one AsyncServerConnection to the password-change facet. Every password change it
        /// starts runs against that single connection.
        /// </summary>
        private sealed class PasswordChangeFacetImpl : ChangePasswordFacet {
            private readonly AsyncServerConnection _connection;
            public string CurrentUsername { get; }

            /// <summary>
            /// A null connection is rejected here, so the ChangePassword calls and Dispose can use
            /// _connection without a check. The username may be null.
            /// </summary>
            public PasswordChangeFacetImpl(AsyncServerConnection connection, string currentUsername)
            {
                _connection = connection ?? throw new ArgumentNullException(nameof(connection));
                CurrentUsername = currentUsername;
            }

            /// <summary>
            /// Both overloads build a ChangePasswordResult on the same connection. The service
            /// argument does not choose the connection.
            /// </summary>
            [System.Obsolete("This constructor is insecure. Use overload that accepts SecureString arguments instead.")]
            public PasswordChangeResult ChangePassword(string service, string oldPassword, string newPassword) => new ChangePasswordResult(_connection, oldPassword, newPassword);

            /// <summary>
            /// Passes the SecureString values straight to the result object, which performs the
            /// change.
            /// </summary>
            public PasswordChangeResult ChangePassword(string service, SecureString oldPassword, SecureString newPassword) => new ChangePasswordResult(_connection, oldPassword, newPassword);

            /// <summary>
            /// Returns the facet interface with the given type, or <c>null</c> if this connectionobject doesn't implement
            /// this facet interface.
            /// </summary>
            /// <typeparam name="T"></typeparam>
            /// <returns></returns>
            /// <remarks>This method allows facet connection providers to be chained via the <see cref="WrappableMarketConnection"/>
            /// implementation.</remarks>
            public T AsFacet<T>() where T : class, MarketConnection
            {
                // For example, T = ChangePasswordFacet passes this check because the class
                // implements that interface, so the instance itself is returned. An unrelated
                // facet type returns null.
                if (typeof(T).IsAssignableFrom(typeof(PasswordChangeFacetImpl)))
                    return (T)(object)this;
                else
                    return null;
            }
        
            /// <summary>
            /// The facet owns its connection, so disposing the facet disposes the connection. If
            /// that Dispose throws, IsDisposed stays false.
            /// </summary>
            public void Dispose() {
                _connection.Dispose();
                IsDisposed = true;
            }

            public bool IsDisposed { get; private set; }
        }

        /// <summary>
        /// Builds the permission-removal query on the Avalanche connection and wraps it in a
        /// synchronous local-symbol result.
        /// </summary>
        public LocalSymbolsOperationResult<Boolean?> RemoveFolderPermission(Suid folder, string group) => new LocalSymbolQuerySyncResult(LocalSymbolsQueries.RemoveFolderPermission(_avalancheConnection, folder, group), true);


        #region FieldSetFacet Implementation

        /// <summary>
        /// Binds the lookup to the caller's current synchronization context, so the same key may be
        /// tracked separately per context.
        /// </summary>
        public FieldSet GetFieldSet(FieldSetKey fieldSetKey) => _fieldSetCache.GetFieldSet(_connection, fieldSetKey, SyncContextKey.Current);

        /// <summary>
        /// Unlike the public overload, a null id fails at once with ArgumentNullException rather
        /// than being passed to the cache.
        /// </summary>
        internal FieldSet GetFieldSet(FieldSetId id) => _fieldSetCache.GetFieldSet(_connection, id ?? throw new ArgumentNullException(nameof(id)), SyncContextKey.Current);

        /// <summary>
        /// Lets internal callers supply a synchronization context other than the current one.
        /// </summary>
        internal FieldSet GetFieldSet(FieldSetId id, SyncContextKey syncContext) => _fieldSetCache.GetFieldSet(_connection, id ?? throw new ArgumentNullException(nameof(id)), syncContext);

        /// <summary>
        /// Produces the string form that TryDeserializeFieldSetId reads back. For example, a fid
        /// group "ABC" becomes "fidgroup:ABC" and a formula symbol "F1" becomes "formula:F1".
        /// </summary>
        public string SerializeFieldSetId(FieldSetId fieldSetId)
        {
            string key;

            // The checks run from most general to specific kinds. Any other FieldSetId subtype is
            // rejected with NotSupportedException rather than given a guessed key.
            if (fieldSetId == null)
                throw new ArgumentNullException(nameof(fieldSetId));
            else if (fieldSetId is DefaultFieldSetId)
                key = __defaultFieldSetIdKey;
            else if (fieldSetId is FidGroupFieldSetHub.SetId fidGroup)
                key = "fidgroup:" + fidGroup.FidGroup;
            else if (fieldSetId is FormulaFieldSetHub.SetId formula)
                key = "formula:" + formula.FormulaSymbol;
            else
                throw new NotSupportedException("Unknown FieldSetId type: " + fieldSetId.GetType().Name);

            // The default id carries no argument, so its key is just the prefix constant with no
            // colon.
            return key;
        }


        /// <summary>
        /// A list of deserializers for FieldSetId. In general it is not possible to determine the correct id from a symbol.
        /// Some ids (e.g. formula) are not directly coupled to a market symbol.
        /// 
        /// Note, the order of these is important if one is a prefix of another.
        /// </summary>
        private static readonly (String idPrefix, Func<string, FieldSetId> deserializer)[] __fieldSetIdDeserializers = {
            (__defaultFieldSetIdKey, s => DefaultFieldSetId.Instance),
            ("fidgroup", s => new FidGroupFieldSetHub.SetId(s)),
            ("formula", s => new FormulaFieldSetHub.SetId(s)),
         };

        /// <summary>
        /// Parses "type" or "type:argument", matching the type part case-insensitively against the
        /// prefix table. It returns false, with fieldSetId left null, for empty input or an unknown
        /// type.
        /// </summary>
        public bool TryDeserializeFieldSetId(string s, out FieldSetId fieldSetId)
        {
            fieldSetId = null;

            if (String.IsNullOrEmpty(s))
                return false;

            // Only the first colon splits the string, so in "formula:a:b" the argument is "a:b".
            var argStart = s.IndexOf(':');
            // A leading colon (":x", position 0) or a trailing one ("fidgroup:", position 8 in a
            // 9-character string) gives an empty type or argument, so both are refused.
            if (argStart == 0 || argStart + 1 >= s.Length)
                return false; // "fidgroup:" is not deserializable, "fidgroup" is

            // With no colon the whole string is the type name.
            var idType = argStart < 0 ? s : s.Substring(0, argStart);

            for (var i = 0; i < __fieldSetIdDeserializers.Length; i++) {
                var (idPrefix, deserializer) = __fieldSetIdDeserializers[i];

                if (String.Equals(idType, idPrefix, StringComparison.OrdinalIgnoreCase)) {
                    // Adding one skips the colon: for "formula:ABC" the colon is at 7, so the
                    // argument is "ABC". A bare type name passes null to the deserializer.
                    var arg = argStart < 0 ? null : s.Substring(argStart += 1);
                    fieldSetId = deserializer(arg);
                    return true;
                }
            }

            // Reached only when no prefix equals the type part exactly.
            return false;
        }

        /// <summary>
        /// Picks the field set from the symbol. A formula symbol always wins, then a non-null fid
        /// group, and everything else falls back to the default set.
        /// </summary>
        public FieldSetId GetFieldSetId(MarketSymbol marketSymbol)
        {
            if (marketSymbol == null)
                throw new ArgumentNullException(nameof(marketSymbol));

            // Checked before the fid group, so a formula symbol that also carries a fid group
            // still maps to a formula id.
            if (FormulaUtilities.IsFormulaType(marketSymbol.Symbol))
                return new FormulaFieldSetHub.SetId(marketSymbol.Symbol);

            if (marketSymbol is WithFidGroup marketSymbolWithFidGroup) {
                var fidGroup = marketSymbolWithFidGroup.FidGroup;
                // A null fid group falls through to the default at the end. An empty one maps to
                // the default here, so neither produces a FidGroupFieldSetHub.SetId with no group.
                if (fidGroup != null)
                    return String.IsNullOrEmpty(fidGroup) ? DefaultFieldSetId.Instance : new FidGroupFieldSetHub.SetId(fidGroup);
            }

            return DefaultFieldSetId.Instance;
        }

        /// <summary>
        /// Passes this connection so the helper can resolve the field set for the key itself,
        /// sharing _dynamicHistoryViewSpecCache.
        /// </summary>
        public DynamicFieldsHelper GetDynamicFieldsHelper(FieldSetKey fieldSetKey, AggregationType aggregationType, IEnumerable<string> selectedFields = null, bool permitKeyFieldInList = false, FieldSupportCheckFactory fieldSupportCheckerFactory = null) => new DynamicFieldsHelper(this, fieldSetKey, _dynamicHistoryViewSpecCache, aggregationType, selectedFields, permitKeyFieldInList, fieldSupportCheckerFactory);

        /// <summary>
        /// Uses a field set the caller has already resolved, skipping the lookup by key.
        /// </summary>
        public DynamicFieldsHelper GetDynamicFieldsHelper(FieldSet fieldSet, AggregationType aggregationType, IEnumerable<string> selectedFields = null, bool permitKeyFieldInList = false, FieldSupportCheckFactory fieldSupportCheckerFactory = null) => new DynamicFieldsHelper(fieldSet, _dynamicHistoryViewSpecCache, aggregationType, selectedFields, permitKeyFieldInList, fieldSupportCheckerFactory);

        /// <summary>
        /// Builds the helper from an id and an explicit field list. This overload does not receive
        /// _dynamicHistoryViewSpecCache.
        /// </summary>
        public DynamicFieldsHelper GetDynamicFieldsHelper(FieldSetId fieldSetId, ReadOnlyArray<FieldSpec> fields, AggregationType aggregationType, IEnumerable<string> selectedFields = null, bool permitKeyFieldInList = false, FieldSupportCheckFactory fieldSupportCheckerFactory = null) => new DynamicFieldsHelper(fieldSetId, fields, aggregationType, selectedFields, permitKeyFieldInList, fieldSupportCheckerFactory);

        #endregion

        #region HistoryPreviewFacet Implementation

        /// <summary>
        /// Returns a cached preview holder keyed by symbol name. Null or empty names return null
        /// instead of throwing.
        /// </summary>
        public HistoryPreviewResult GetPreviewForSymbol(String symbolName)
        {
            if (String.IsNullOrEmpty(symbolName))
                return null;

            var selectedSymbol = new SingleSymbolEntity(symbolName);

            // The field set is resolved on every call, even when the cache already holds a holder
            // for this name. The factory below uses it only on a miss.
            var fieldSet = GetFieldSet(SymbolFieldSetKey.From(selectedSymbol));
            // The cache passes its own release callbacks into the holder, which lets the holder
            // tell the cache when it is released.
            var holder = _historyPreviewCache.GetOrAdd(symbolName, (key, onReleased, onReleasing) => new HistoryPreviewHolder(key, fieldSet, Connection, onReleased, onReleasing));
            return holder;
        }

        #endregion

        #region LiveTableFacet
        private readonly partial struct HistoricQuoteKey : IEquatable<HistoricQuoteKey> {
            /// <summary>
            /// Never null, because the constructor rejects null.
            /// </summary>
            public readonly String Symbol;
            public readonly Date Date;

            public HistoricQuoteKey(String symbol, Date date)
            {
                // A null symbol fails here, at key creation, instead of later when the key is
                // compared or hashed.
                Symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
                Date = date;
            }
        }

        private sealed partial class LiveTableKey: IEquatable<LiveTableKey> {
            /// <summary>
            /// Held by reference, which is why GetTable clones the symbol before it builds the key.
            /// </summary>
            public SymbolEntity Symbol                         { get; }
            public DateTime?    Date                           { get; }
            public CurveVersionLabel CurveVersion              { get; }
            /// <summary>
            /// Never null, even when the caller passes null, because the constructor substitutes
            /// the enum default.
            /// </summary>
            public EmptyTenorsFilter IncludeEmptyTenors        { get; }

            public LiveTableKey(SymbolEntity symbol, DateTime? date, CurveVersionLabel curveVersion, EmptyTenorsFilter? includeEmptyTenors)
            {
                Symbol = symbol;
                Date = date;
                // Null and the enum default therefore produce equal keys and share one cached
                // table.
                IncludeEmptyTenors = includeEmptyTenors ?? default;
                CurveVersion = curveVersion;
            }

            /// <summary>
            /// Date is nullable, so it is hashed through GetHashCodeSafe. Symbol and CurveVersion
            /// are hashed directly.
            /// </summary>
            public override Int32 GetHashCode() => HashCodeUtils.Combine(Symbol.GetHashCode(), CurveVersion.GetHashCode(), HashCodeUtils.GetHashCodeSafe(Date), IncludeEmptyTenors.GetHashCode());

            /// <summary>
            /// Any non-LiveTableKey object, including null, compares unequal.
            /// </summary>
            public override Boolean Equals(Object obj) => obj is LiveTableKey other && Equals(other);
        }

        /// <summary>
        /// Returns a shared, reference-counted table from the timed cache. Only the key fields
        /// choose the entry; expandMetadataToColumns is used only when a new table is built.
        /// </summary>
        public LiveTable GetTable(SymbolEntity symbol, DateTime? date, CurveVersionLabel curveVersion, bool expandMetadataToColumns, EmptyTenorsFilter? emptyTenors = null)
        {
            // Since the symbol is being stored, we have to make sure it isn't going to change later...
            symbol = symbol.Clone();

            // Built from the cloned symbol, so later changes to the caller's object cannot change
            // a stored key.
            var key = new LiveTableKey(symbol, date, curveVersion, emptyTenors);
            // The factory reads its arguments from the key, including the normalized
            // IncludeEmptyTenors, so a table matches the key it is cached under.
            var countedLiveTable = _liveTableTimedCache.GetOrAdd(key, (key, onReleasedCallback, releasingCallback) => new CountedLiveTable(Connection, key.Symbol, key.Date, key.CurveVersion, expandMetadataToColumns, key.IncludeEmptyTenors, onReleasedCallback, releasingCallback));
            return countedLiveTable;
        }
        #endregion

        #region ConnectionInfoFacet Implementation
        /// <summary>
        /// Failed connection attempts are accepted with no action.
        /// </summary>
        public void OnConnectionAttemptFailed(ConnectionDetails connectionDetails)
        {
        }
        #endregion

        #region Symbol Information
        /// <summary>
        /// Queries symbol information for the symbol's expression and exposes the first result
        /// object as a synchronized JsonElement.
        /// </summary>
        public SynchronizedResult<JsonElement> GetSymbolInformation(SymbolEntity symbol, CancellationToken cancellation = default(CancellationToken)) {

            // A null expression is queried as an empty string rather than passed through as null.
            var sym = symbol.Expression ?? String.Empty;

             // Each JSON row is mapped through parse.
             var xsr = AvalancheQueries.GetSymbolInformation(_avalancheConnection)
                .Where(row => row.Symbol == sym)
                .Select()
                .ToSynchronizedResult(true)
                .Select(parse);

             return xsr;

            // Takes the reply shape results[0].result[0].
            static (JsonElement element, WithSynchronizationStatus Status) parse(string json)
            {
                try
                {
                    var doc = JsonDocument.Parse(json);
                    var results = doc.RootElement.GetProperty("results");
                    var result0 = results[0];
                    var data0 = result0.GetProperty("result");
                    // A successful parse is reported as Stable.
                    return (data0[0], WithSynchronizationStatusHelpers.Stable);
                }
                catch (Exception e) when (e is JsonException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is InvalidOperationException)
                {
                    // Malformed JSON, a missing property or an empty or mistyped array becomes the
                    // default element with an Error status.
                    return (default, WithSynchronizationStatusHelpers.Error);
                }
            }

        }

        public async Task<IEnumerable<SymbolProperty>> GetSymbolProperties(SymbolEntity symbol, CancellationToken cancellation = default(CancellationToken))
        {
            // Waits for the synchronized result to complete before parsing properties from the
            // element.
            JsonElement elt = await GetSymbolInformation(symbol, cancellation).ToTask().ConfigureAwait(false);
            return ParseSymbolProperties(elt);
        }
        #endregion

        #region CalendarsFacet Implementation
        /// <summary>
        /// Calendars come from a dedicated cache, bound to the caller's current synchronization
        /// context.
        /// </summary>
        public SynchronizedResult<ReadOnlyArray<CalendarInfo>> GetCalendars() => _calendarsCache.GetCalendars(SyncContextKey.Current);

        #endregion

        #region DataHubChainFacet Implementation
        /// <summary>
        /// Rollover calendars use their own cache, separate from the calendars that GetCalendars
        /// returns.
        /// </summary>
        public SynchronizedResult<ReadOnlyArray<CalendarInfo>> GetRolloverCalendars() => _rolloverCalendarsCache.GetCalendars(SyncContextKey.Current);
        #endregion

        #region CalendarDays
        /// <summary>
        /// The range and calendar are passed through unchanged to the days cache, together with the
        /// current synchronization context.
        /// </summary>
        public CalendarDaysResult GetCalendarDays(CalendarEntity calendarSymbol, Date startDate, Date endDate) => _calendarDaysCache.GetCalendarDays(calendarSymbol, startDate, endDate, SyncContextKey.Current);
        #endregion

        #region CurveBuilderFavoritesFacet implementation

        /// <summary>
        /// Reads the stored favourites as a raw string. The caller parses it.
        /// </summary>
        public SynchronizedResult<string> GetCurveBuilderFavorites() {
            var query = AvalancheQueries.GetCurveBuilderFavorites(_avalancheConnection).Select();
            var sr = query.ToSynchronizedResult(true);
            return sr;
        }

        /// <summary>
        /// Sends the JSON text to the server as given, without validating it. The result carries
        /// the server's reply string.
        /// </summary>
        public SynchronizedResult<string> SetCurveBuilderFavorites(string codesAsJson) {
            var query = AvalancheQueries.StoreCurveBuilderFavorites(_avalancheConnection, codesAsJson).Select();
            var sr = query.ToSynchronizedResult(true);
            return sr;
        }
        #endregion
        #region NativeFrequencyFacet Implementation
        /// <summary>
        /// One provider is cached per symbol and curve-date pair. A miss calls
        /// MakeNativeFrequencySubscription, which resolves the symbol first.
        /// </summary>
        public SynchronizedResult<VeldeliaSymbolFrequency> GetFrequency(SymbolEntity symbol, string curveDate) => _nativeFrequencyCache.GetOrAdd((symbol, curveDate), MakeNativeFrequencySubscription);

        private sealed partial class NativeFrequencyProvider : SynchronizedResult<VeldeliaSymbolFrequency>, IRefCounted {
            private readonly IAsyncServerConnection _connection;
            /// <summary>
            /// Holds the resolution whose completion drives the frequency lookup.
            /// </summary>
            private SymbolResolutionResult _symbol;
            private readonly String _curveDate;
            /// <summary>
            /// Reference count behind IRefCounted.
            /// </summary>
            private Int32 _refCount;

            /// <summary>
            /// Checks both arguments before storing any field. It then starts the lookup at once,
            /// or waits until the symbol resolution settles.
            /// </summary>
            public NativeFrequencyProvider(IAsyncServerConnection connection, SymbolResolutionResult symbolResolution, String curveDate) {
                connection.ThrowIfNull(nameof(connection));

                
                symbolResolution.ThrowIfNull(nameof(symbolResolution));

                _connection = connection;
                _symbol = symbolResolution;
                _curveDate = curveDate;

                // While resolution is still Busy the provider listens for PropertyChanged.
                // Otherwise the resolution is already final and is handled in the constructor.
                if (_symbol.Status == SynchronizationStatus.Busy)
                    symbolResolution.PropertyChanged += OnSymbolResolutionChanged;
                else
                    OnSymbolResolved();
            }

        }
        #endregion

        /// <summary>
        /// Factory for the native-frequency cache. The release callbacks it receives are not passed
        /// to the provider.
        /// </summary>
        private NativeFrequencyProvider MakeNativeFrequencySubscription((SymbolEntity symbol, string curveDate) key, Action onReleased, ReleasingCallback releasingCallback)
        {
            // Resolution may still be pending here. The provider handles both the pending and the
            // finished cases.
            var symbolResolution = this.Resolve(key.symbol);
            return new NativeFrequencyProvider(_connection, symbolResolution, key.curveDate);
        }

        #region Backward compatibility

        private string GetCurrentUsername()
        { 
            return CurrentUsername; 
        }

        private IAsyncQueryResult<ExchangeRateSource> LiveExchangeRateSourceList()
        {
            // Maps each server row to an ExchangeRateSource, keeping the field order of the row.
            return QueryGenerators.GetExchangeRateSourceCurrencyList(_connection).Async.Select(row => 
                new ExchangeRateSource(row.Currency,
                row.Description,
                row.Currencies,
                row.FieldQueries)
            );
        }

        private IAsyncQueryResult<CurveValueType> CurveValueTypes()
        {
            // Pairs each curve value type code with its display name.
            return QueryGenerators.GetCurveValueTypes(_connection).Async.Select(row =>
                new CurveValueType(row.CurveValueType,
                row.CurveValueTypeName)
            );
        }

        private IAsyncQueryResult<OptionChainModel> GetOptionAnalyticsModels()
        {
            // Maps each option model row to an OptionChainModel with its description.
            return QueryGenerators.GetOptionAnalyticsModels(_connection).Async.Select(row =>
                new OptionChainModel(row.OptionModel, 
                    row.Description)
            );
        }

        #endregion

        internal static string GetWebApiServerAddress(ServerSet serverSet, string environmentId)
        {
            // Uses the first Avalanche server string from the set. A null set, a null list or an
            // empty list falls back to the configured default address.
            return serverSet?.AvalancheServerStrings?.FirstOrDefault() ?? AppConfig.Avalanche.DefaultAddress;
        }

        /// <summary>
        /// Deserializes a JSON array element by element so that one bad category does not lose the
        /// rest. For example, three elements where the second fails to convert give two categories
        /// with a Stable status.
        /// </summary>
        internal static (IEnumerable<CdhSymbolCategory>, WithSynchronizationStatus) ParseCdhSymbolCategories(string response)
        {
            try
            {
                // Parsing the outer array first means that text which is not a JSON array is
                // caught by the outer handler.
                var array = JsonSerializer.Deserialize<JsonNode[]>(response);
                var list = new List<CdhSymbolCategory>();
                for (var i = 0; i < array.Length; i++)
                {
                    try
                    {
                        var root = array[i];
                        // Each element is converted on its own, so a conversion error affects only
                        // that element.
                        var category = JsonSerializer.Deserialize<CdhSymbolCategory>(root);
                        // Elements that deserialize to null are dropped rather than added as empty
                        // entries.
                        if (category != null)
                            list.Add(category);
                    }
                    catch (JsonException)
                    {
                        // Skips the failing element and keeps the status Stable.
                        continue;
                    }
                }
                return (list.ToArray(), WithSynchronizationStatusHelpers.Stable);
            }
            catch (JsonException)
            {
                // Only a failure on the outer array gives an empty result with an error status.
                return (EmptyReadOnlyArray<CdhSymbolCategory>.Instance, WithSynchronizationStatusHelpers.MakeError("Invalid server response."));
            }
        }

        private SynchronizedResult<Boolean> IsDataHubEnabledImpl() => IsDataHubEnabled;

        static readonly char[] CommaSeparator = new char[] { ',' };
        private static readonly long SymbolUnitsExpirationThreshold = 600000000L;
        private static readonly Regex _unsupportedSearchString = new Regex(@"^(?<root>.+)(?<month><[A-Z]+(\+[0-9]+)?>$)", RegexOptions.Singleline);
        private static readonly string[] __ignorablePrefixes = new string[] { "/", "-", "1", "!", "/X", "1T", "1S" };

        /// <summary>
        /// Finds the first row whose symbol equals root, ignoring case, by a linear scan over the
        /// rows the query has produced so far.
        /// </summary>
        internal static bool TryGetRootTreeLeafImpl(IAsyncQueryResult<RootSymbolTreeLeafImpl> resolvedRoots, string root, out RootSymbolTreeLeafImpl value)
        {
            value = null;
            foreach (var row in resolvedRoots)
            {
                // String.Equals with both arguments null counts as a match, so a null root matches
                // a row with a null symbol.
                if (string.Equals(root, row.Symbol, StringComparison.OrdinalIgnoreCase))
                {
                    value = row;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Default chat endpoints: a TLS binary point first, then a plain binary point, with no
        /// further argument.
        /// </summary>
        static readonly Ellevo.Connectivity.IpcClient.ConnectionPointSet _defaultChatServers =
            new ConnectionPointSet(new[]
                { ConnectionPoint.SslBinary("chatserver.example", 443), ConnectionPoint.Binary("chatserver.example", 6487) }, null
            );

        /// <summary>
        /// The (object state) signature fits a timer callback. Because the method is async void, an
        /// exception from the awaited refresh is not returned to the timer.
        /// </summary>
        private async void OnAccessTokenExpiredInternal(object state)
        {
            System.Diagnostics.Trace.TraceInformation("Refresh token timer is triggered");
            await OnAccessTokenExpiredInternal();
        }

        private void CleanupChatConnection()
        {
            try
            {
                TraceExt.TraceInfo("CHAT", String.Format("Destroying Chat Service hub."));
                // The hub reference is cleared before the connection is disposed, so the hub is
                // gone even if Dispose fails.
                _chatServiceHub = null;
                _chatServiceConnection?.Dispose();
            }
            finally
            {
                // Runs in finally, so the field is cleared even when Dispose throws. The exception
                // still reaches the caller.
                _chatServiceConnection = null;
            }
        }

    }
}
