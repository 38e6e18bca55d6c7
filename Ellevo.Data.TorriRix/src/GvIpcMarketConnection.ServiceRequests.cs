/*
 * Exposes the connection's server-backed services (news, symbol metadata, unit conversions, option
 * analytics, chains, symbol trees, root symbols, time zones, quote chains, volume at price, price
 * upload, chat, holidays and folder permissions) as live objects built on demand. Most getters
 * follow one pattern: under a lock on the cache dictionary they look up a key, often paired with
 * the caller's SyncContextKey, and either reuse the cached object or create one and store it. A
 * creation usually receives a callback that takes the same lock and removes its own entry, so
 * released objects drop out of the cache. Ref-counted results get an increment on each reuse, and
 * the symbol trees are built lazily under one shared tree lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data.CurveBuilderLink;
using static Ellevo.Data.TorriRix.RootQueries;
using static Ellevo.Data.SymbolTreeHelpers;


namespace Ellevo.Data.TorriRix
{
    partial class GvIpcMarketConnection
    {
        #region Service requests (server->client async calls)

        #region News

        /// <summary>
        /// Returns the article list for a news query, sharing one header source per synchronization
        /// context and query. The source type depends on dateRange: null gives a plain live
        /// collection, LastNCalendarDays with a day count gives a rolling window, a full From/To
        /// pair gives a fixed range, and any other range becomes a rolling window of derived
        /// length. The lock is held through GetNewsArticles, so creation and first read are not
        /// interleaved with other callers.
        /// </summary>
        public NewsArticles GetNews(IEnumerable<string> sources, NewsKeywords headerKeywords = null, NewsKeywords bodyKeywords = null, IEnumerable<string> categories = null, NewsDateRange dateRange = null)
        {
            lock (_newsStorages)
            {
                // Sorting sources and categories before building the key makes input order
                // irrelevant, so ["B","A"] and ["A","B"] map to the same cached source.
                var sortedSources = sources.ToSortedList();
                var sortedCategories = categories.ToSortedList();
                var subscriptionKey = NewsFacetHelpers.CreateNewsSubscriptionKey(sortedSources, headerKeywords, bodyKeywords, sortedCategories, dateRange);
                // The calling context is part of the key, so two contexts issuing the same query
                // each get their own source.
                var tupleKey = Tuple.Create(SyncContextKey.Current, subscriptionKey);
                INewsHeaderSource newsHeaderSource;
                if (!_newsStorages.TryGetValue(tupleKey, out newsHeaderSource))
                {
                    if (dateRange != null)
                    {
                        // A LastNCalendarDays range without a LastNDays value does not match here
                        // and falls through to the From/To handling below.
                        if (dateRange.RangeType == DateRangeType.LastNCalendarDays && dateRange.LastNDays != null)
                        {
                            newsHeaderSource = new NewsHeadersLastNDaysLiveCollection(this, _urlFormatter, sortedSources, headerKeywords, bodyKeywords, sortedCategories, dateRange.LastNDays.Value, () =>
                            {
                                // Each removal callback takes the same lock as the lookup, so a
                                // release cannot race an insert into _newsStorages.
                                lock (_newsStorages)
                                    _newsStorages.Remove(tupleKey);
                            });
                        }
                        else
                        {
                            // Only a range with both ends set is treated as fixed; a range with
                            // one or neither end becomes a live rolling window instead.
                            if (dateRange.From != null && dateRange.To != null)
                            {
                                newsHeaderSource = new NewsHeaderStaticCollection(this, _urlFormatter, sortedSources, headerKeywords, bodyKeywords, sortedCategories, dateRange.From, dateRange.To, () =>
                                {
                                    lock (_newsStorages)
                                        _newsStorages.Remove(tupleKey);
                                });
                            }
                            else
                            {
                                // Missing ends default to today and future ends are clamped to
                                // today, so the window never reaches past the current date.
                                var today = DateTime.Today;
                                var from = dateRange.From ?? today;
                                var to = dateRange.To ?? today;
                                if (from > today)
                                    from = today;
                                if (to > today)
                                    to = today;
                                // The window length is the absolute day gap with a floor of one.
                                // For example, From five days ago and To null gives from = today-5
                                // and to = today, so |-5| = 5 days; both null gives 0, raised to
                                // 1.
                                var lastNDays = Math.Max(Math.Abs((from - to).Days), 1);
                                newsHeaderSource = new NewsHeadersLastNDaysLiveCollection(this, _urlFormatter, sortedSources, headerKeywords, bodyKeywords, sortedCategories, lastNDays, () =>
                                {
                                    lock (_newsStorages)
                                        _newsStorages.Remove(tupleKey);
                                });
                            }
                        }
                    }
                    else
                    {
                        newsHeaderSource = new NewsHeaderLiveCollection(this, _urlFormatter, sortedSources, headerKeywords, bodyKeywords, sortedCategories, () =>
                        {
                            lock (_newsStorages)
                                _newsStorages.Remove(tupleKey);
                        });
                    }
                    // Stored only after a successful construction, so a failing constructor leaves
                    // no entry behind.
                    _newsStorages.Add(tupleKey, newsHeaderSource);
                }
                return newsHeaderSource.GetNewsArticles();
            }
        }

        /// <summary>
        /// Returns one article through the per-context NewsArticlesSource, which GetNewsArticleBody
        /// shares; the first call from a context creates and registers it.
        /// </summary>
        public NewsTextArticle GetNewsArticle(string storyNumber, string source, bool forceRefresh = false)
        {
            lock (_newsArticles)
            {
                NewsArticlesSource source1;
                if (!_newsArticles.TryGetValue(SyncContextKey.Current, out source1))
                    source1 = MakeArticleSource();
                return source1.GetNewsArticle(storyNumber, source, forceRefresh);
            }
        }

        /// <summary>
        /// Same lookup as GetNewsArticle but returns only the body, reusing the same per-context
        /// source.
        /// </summary>
        public NewsTextArticleBody GetNewsArticleBody(string storyNumber, string source, bool forceRefresh = false)
        {
            lock (_newsArticles)
            {
                NewsArticlesSource source1;
                if (!_newsArticles.TryGetValue(SyncContextKey.Current, out source1))
                    source1 = MakeArticleSource();
                return source1.GetNewsArticleBody(storyNumber, source, forceRefresh);
            }
        }

        /// <summary>
        /// Creates an article source for the current context and registers it; callers hold the
        /// _newsArticles lock, and the removal callback takes that lock again to drop the entry
        /// when the source is released.
        /// </summary>
        private NewsArticlesSource MakeArticleSource()
        {
            // Captured once so the removal callback removes the key this source was registered
            // under, whatever context later runs the callback.
            var syncContext = SyncContextKey.Current;
            var source = new NewsArticlesSource(_connection, _urlFormatter, () =>
            {
                lock (_newsArticles)
                    _newsArticles.Remove(syncContext);
            });
            _newsArticles.Add(syncContext, source);
            return source;
        }


        /// <summary>
        /// Lazily creates the shared news sources object under _newsLockObject; it is rebuilt after
        /// InvalidateNewsSources clears it.
        /// </summary>
        NewsSources NewsSourcesSource
        {
            get
            {
                lock (_newsLockObject)
                {
                    if (_newsSourcesSource == null)
                    {
                        _newsSourcesSource = new NewsSourcesImp(this);
                    }

                    return _newsSourcesSource;
                }
            }
        }

        /// <summary>
        /// Lazily creates the shared fixed-page news tree under _newsLockObject, following the same
        /// reset rule as NewsSourcesSource.
        /// </summary>
        FixedPageNewsTree FixedPageNewsTreeSource
        {
            get
            {
                lock (_newsLockObject)
                {
                    if (_fixedPageNewsTreeSource == null)
                    {
                        _fixedPageNewsTreeSource = new FixedPageNewsTreeImp(this);
                    }

                    return _fixedPageNewsTreeSource;
                }
            }
        }

        /// <summary>
        /// Drops both cached news objects so the next access recreates them; views already handed
        /// out keep the instance they were built with.
        /// </summary>
        void InvalidateNewsSources()
        {
            lock (_newsLockObject)
            {
                _fixedPageNewsTreeSource = null;
                _newsSourcesSource = null;
            }
        }

        /// <summary>
        /// Wraps the shared sources object in a view bound to the caller's
        /// SynchronizationContext.Current; a new view is made on every call.
        /// </summary>
        public NewsSources GetNewsSources()
        {
            return new NewsSourcesSyncView(NewsSourcesSource, SynchronizationContext.Current, null);
        }

        /// <summary>
        /// Same wrapping as GetNewsSources, for the fixed-page news tree.
        /// </summary>
        public FixedPageNewsTree GetFixedPageNewsTree()
        {
            return new FixedPageNewsTreeSyncView(FixedPageNewsTreeSource, SynchronizationContext.Current, null);
        }

        /// <summary>
        /// Returns a fixed-page article from a live per-context source, created on first use and
        /// removed from _fixedPageArticles by its own release callback.
        /// </summary>
        public FixedPageNewsArticle GetFixedPageNewsArticle(string source, string page)
        {
            SyncContextKey syncContext;
            lock (_fixedPageArticles)
            {
                syncContext = SyncContextKey.Current;
                NewsArticlesSourceLive source1;
                if (!_fixedPageArticles.TryGetValue(syncContext, out source1))
                {
                    source1 = new NewsArticlesSourceLive(this, () =>
                    {
                        lock (_fixedPageArticles)
                            _fixedPageArticles.Remove(syncContext);
                    });
                    _fixedPageArticles.Add(syncContext, source1);
                }
                return source1.GetFixedPageNewsArticle(source, page);
            }
        }

        /// <summary>
        /// Builds a fresh article collection for the page and date range on every call; nothing is
        /// cached here.
        /// </summary>
        public FixedPageNewsArticles GetFixedPageNewsArticles(string source, string page, DateTime from, DateTime to, int? numOfArticles = null)
        {
            return new FixedPageNewsArticlesSource(this, source, page, from, to, numOfArticles);
        }
        #endregion // News support

        /// <summary>
        /// Time zone and price format both come from ServerSymbolMetadata: a cached entry is
        /// wrapped in a fixed snapshot, otherwise CreateLivePriceFormat supplies a live object that
        /// serves as either type.
        /// </summary>
        public LiveExchangeTimeZone GetExchangeTimeZone(string symbol)
        {
            return GetCachedSymbolMetadata<LiveExchangeTimeZone>(symbol, etz => new FixedLiveExchangeTimeZone(etz), CreateLivePriceFormat);
        }

        public LivePriceFormat GetFormat(string symbol)
        {
            return GetCachedSymbolMetadata<LivePriceFormat>(symbol, pf => new FixedLivePriceFormat(pf), CreateLivePriceFormat);
        }

        /// <summary>
        /// Looks up metadata by trimmed symbol and applies the transformer on a hit; on a miss it
        /// calls maker outside the lock. The cache is filled only when OnPriceFormatObtained fires,
        /// so calls made before then each get a new live object.
        /// </summary>
        T GetCachedSymbolMetadata<T>(string symbol, Func<ServerSymbolMetadata, T> tranformer, Func<string, T> maker)
        {
            // Trimming makes " ABC " and "ABC" share one cache key.
            symbol = symbol.Trim();
            lock (_cachedSymbolMetadata)
                if (_cachedSymbolMetadata.TryGetValue(symbol, out var metadata))
                    return tranformer(metadata);

            return maker(symbol);
        }

        ServerSymbolMetadata CreateLivePriceFormat(string symbol)
        {
            // The callback delegate is created once and reused, so every metadata object reports
            // back through the same instance.
            if (OnPriceFormatObtainedFunction == null)
                OnPriceFormatObtainedFunction = OnPriceFormatObtained;
            // The field-set getter resolves the field set for the symbol that the metadata object
            // passes in, wrapped as a single-symbol entity.
            return new ServerSymbolMetadata(_connection, symbol, TimeZones, a => GetFieldSet(SymbolFieldSetKey.From(new SingleSymbolEntity(a))), OnPriceFormatObtainedFunction);
        }

        /// <summary>
        /// Stores or overwrites the metadata for the symbol reported by the callback, making later
        /// lookups return fixed snapshots.
        /// </summary>
        void OnPriceFormatObtained(string symbol, ServerSymbolMetadata format)
        {
            lock (_cachedSymbolMetadata)
            {
                _cachedSymbolMetadata[symbol] = format;
            }
        }

        #region asked expression units

        /// <summary>
        /// Returns the possible unit conversions for a symbol, sharing one per-thread live list per
        /// symbol; a null or empty symbol gets an error list instead of a query.
        /// </summary>
        public LiveList<Unit> GetPossibleUnitConversions(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return LiveListHelpers.EmptyError<Unit>.WithMessage("Invalid symbol.");
            lock (_cachedSymbolUnits)
            {
                PerThreadLiveList<Unit> result = null;
                if (!_cachedSymbolUnits.TryGetValue(symbol, out result))
                {
                    // The scope object carries the owner and symbol into QueryUnits, so the list
                    // re-queries for this symbol alone.
                    result = new PerThreadLiveList<Unit>(new UnitConversionScope { owner = this, symbol = symbol }.QueryUnits);
                    _cachedSymbolUnits[symbol] = result;
                    // The timestamp is set only while it is null, so it records when the first
                    // entry was added rather than the latest one.
                    if (_lastSymbolUnitsCacheUpdate == null)
                        _lastSymbolUnitsCacheUpdate = DateTime.UtcNow.Ticks;
                }
                return result.Value;
            }
        }

        #endregion 


        #region Option analytics

        /// <summary>
        /// Builds the cache key for option analytics by joining the symbol and parameters with ';',
        /// writing empty text for unset values. For example, symbol "X", underlier "U", no model,
        /// no price selections and rate 0.05 give "X;U;;;;0.05"; the invariant culture keeps the
        /// rate's decimal point stable across locales.
        /// </summary>
        static string CreateOptionAnalyticsKey(string symbol, OptionAnalyticsParameters parameters)
        {
            return new StringBuilder(symbol).Append(';')
                .Append(parameters.Underlier).Append(';')
                .Append(parameters.OptionModel ?? string.Empty).Append(';')
                .Append(parameters.UnderlierPriceSelection.HasValue ? parameters.UnderlierPriceSelection.Value.ToString() : string.Empty).Append(';')
                .Append(parameters.ContractPriceSelection.HasValue ? parameters.ContractPriceSelection.Value.ToString() : string.Empty).Append(';')
                .Append(parameters.InterestRate.HasValue ? parameters.InterestRate.Value.ToString("G", CultureInfo.InvariantCulture) : string.Empty)
                .ToString();
        }

        /// <summary>
        /// Requests with an equal key share one OptionAnalyticsImpl from the timed cache; the cache
        /// passes in the dispose and releasing callbacks the instance needs to leave it.
        /// </summary>
        public OptionAnalytics GetOptionAnalytics(string symbol, OptionAnalyticsParameters parameters)
        {
            return _optionAnalyticsTimedCache.GetOrAdd(CreateOptionAnalyticsKey(symbol, parameters),
                (_, disposeCallback, releasingCallback)
                    => new OptionAnalyticsImpl(_connection, symbol, parameters, disposeCallback, releasingCallback));
        }
        /// <summary>
        /// Creates a new chain analytics object on every call; nothing is cached.
        /// </summary>
        public OptionChainAnalytics GetOptionChainAnalytics(OptionGroupKey optionGroupKey, int? atmCount, OptionChainAnalyticsParameters parameters)
        {
            return new OptionChainAnalyticsImpl(_connection, optionGroupKey, atmCount, parameters);
        }

        /// <summary>
        /// Returns the option groups for an underlier, sharing one per-thread live list per
        /// underlier; the query fetches all groups and keeps the rows whose Underlier matches.
        /// </summary>
        public LiveList<OptionGroupInfo> GetOptionGroups(string underlier)
        {
            lock (_optionGroups)
            {
                if (_optionGroups.TryGetValue(underlier, out PerThreadLiveList<OptionGroupInfo> value))
                    return value.Value;

                // The scope object holds the owner and underlier used when the list's query runs.
                var scope = new UnderlierScope { owner = this, underlier = underlier };
                value = new PerThreadLiveList<OptionGroupInfo>(() => AvalancheQueries.GetOptionGroups(scope.owner._avalancheConnection)
                     .Where(row => row.Underlier == scope.underlier)
                     .Select(row => (OptionGroupInfo)new OptionGroupInfoImpl { Underlier = row.Underlier, GroupName = row.Name, ExpirationDate = row.ExpirationDate, DisplayDate = row.DisplayDate }));
                _optionGroups[underlier] = value;
                return value.Value;
            }
        }
        #endregion // Option analytics

        #region Chain symbols

        /// <summary>
        /// Hands out a chain to the caller. With a sync context, it creates a per-context wrapper
        /// and registers it under the (entity, context) key; with no context, it returns the shared
        /// chain itself. The increment flag is passed on to the wrapper or applied directly, so
        /// reusing an existing chain adds a reference while a newly created one does not get an
        /// extra increment.
        /// </summary>
        private LiveSymbolChainSymbols AddSymbolChainView((SymbolEntity, SyncContextKey) perContextKey, LiveSymbolChainSymbols cachedChain, bool incrementChainReferenceCount)
        {
            var syncContext = perContextKey.Item2;
            if (syncContext != null)
            {
                PerContextSymbolChainSymbolsWrapper result = new PerContextSymbolChainSymbolsWrapper(syncContext, cachedChain, () =>
                {
                    // The wrapper map is guarded by the _cachedChains lock, matching how
                    // GetChainSymbols reads it.
                    lock(_cachedChains)
                        _perContextCachedChains.Remove(perContextKey);
                }, incrementChainReferenceCount);
                _perContextCachedChains[perContextKey] = result;
                return result;
            }
            else
            {
                if (incrementChainReferenceCount)
                    ((IRefCounted)cachedChain).IncrementRefCount();
                return cachedChain;
            }
        }

        /// <summary>
        /// Returns live chain symbols for a root or underlier, checking first for a wrapper already
        /// given to this context, then for a shared chain, and creating the shared chain only if
        /// neither exists.
        /// </summary>
        public LiveSymbolChainSymbols GetChainSymbols(ChainUnderlierEntity rootOrUnderlier)
        {
            lock (_cachedChains)
            {
                PerContextSymbolChainSymbolsWrapper alreadyAskedFromSameSyncContext = null;
                var syncContext = SyncContextKey.Current;
                var perContextKey = (rootOrUnderlier, syncContext);
                // A context that asks again gets the same wrapper with one more reference; callers
                // with no context always skip this path.
                if (syncContext != null && _perContextCachedChains.TryGetValue(perContextKey, out alreadyAskedFromSameSyncContext))
                {
                    alreadyAskedFromSameSyncContext.IncrementRefCount();
                    return alreadyAskedFromSameSyncContext;
                }

                if (_cachedChains.TryGetValue(rootOrUnderlier, out var cachedChain))
                {
                    return AddSymbolChainView(perContextKey, cachedChain, true);
                }
                // The shared chain removes itself from _cachedChains when released, so the next
                // request builds a new one.
                cachedChain = new LiveSymbolChainSymbolsImpl(_connection, this, rootOrUnderlier, () =>
                {
                    lock (_cachedChains)
                        _cachedChains.Remove(rootOrUnderlier);
                });
                _cachedChains[rootOrUnderlier] = cachedChain;
                return AddSymbolChainView(perContextKey, cachedChain, false);
            }
        }
        #endregion // Chain symbols

        #region source symbol trees

        /// <summary>
        /// Builds the curve tree root once under _treeLockObject, with a symbol tree service that
        /// allows ten concurrent requests. The local-curves root factory is passed only when local
        /// symbols are supported, otherwise null; the data hub factory is always passed.
        /// </summary>
        CurveTreeNode EnsureCurveTreeRootNode()
        {
            lock (_treeLockObject)
            {
                if (_curveTreeRoot == null)
                {
                    var dataHubEnabled = this.AsFacet<DataHubSymbolsFacet>().IsDataHubEnabled;
                    var symbolTreeService = new SymbolTreeService(new AsyncSemaphore(10), Connection.GetAuthData(), ImpersonatedAs, _symbolTreeServiceAddress, _serverSet?.Environment?.Id, _avalancheConnection.BaseUris, AvalancheSettings.Default.DefaultAddress);
                    if (LocalSymbolsSupported)
                        _curveTreeRoot = new CurveTreeNode(_avalancheConnection, this, new ThreadPoolSynchronizationContext(), _enabledExchanges, _enabledComponents, dataHubEnabled, _currentUsernameGetter, EnsureLocalCurvesTreeRootNode, EnsureDataHubCurvesTreeRootNode, symbolTreeService);
                    else
                        _curveTreeRoot = new CurveTreeNode(_avalancheConnection, this, new ThreadPoolSynchronizationContext(), _enabledExchanges, _enabledComponents, dataHubEnabled, _currentUsernameGetter, null, EnsureDataHubCurvesTreeRootNode, symbolTreeService);
                }
                return _curveTreeRoot;
            }
        }

        /// <summary>
        /// Returns the curve root in the per-thread branch form chosen by
        /// PerThreadSymbolTreeBranch.GetAppropriate, creating the root first if needed.
        /// </summary>
        public SymbolTreeBranch CurveTreeRoot
        {
            get
            {
                lock (_treeLockObject)
                {
                    var rootNode = EnsureCurveTreeRootNode();
                    return PerThreadSymbolTreeBranch.GetAppropriate(rootNode);
                }
            }
        }

        public bool LocalCurvesSupported => _serverSet.LocalSymbolsSupported;

        /// <summary>
        /// Creates the local curves root once, on top of the node returned by symbolTreeRootGetter.
        /// An unsupported environment only triggers a warning with a debug assert; the node is
        /// still created.
        /// </summary>
        LocalCurvesTreeRootNode EnsureLocalCurvesTreeRootNode(Func<SymbolTreeNodeBase> symbolTreeRootGetter)
        {
            lock (_treeLockObject)
            {
                if (!LocalCurvesSupported)
                    TraceExt.TraceWarningWithDebugAssert("Attempting to request Local Curves root which is not supported with current server environment.");
                // The getter is called only on first creation; later calls return the stored node
                // and ignore the argument.
                if (_localCurvesTreeRoot == null)
                    _localCurvesTreeRoot = new LocalCurvesTreeRootNode(symbolTreeRootGetter());
                return _localCurvesTreeRoot;

            }
        }

        /// <summary>
        /// Builds on the ordinary curve tree root; the monitor lock is re-entrant, so the nested
        /// Ensure calls can take _treeLockObject again on the same thread.
        /// </summary>
        public SymbolTreeBranch LocalCurvesTreeRoot
        {
            get
            {
                lock (_treeLockObject)
                {
                    var rootNode = EnsureLocalCurvesTreeRootNode(EnsureCurveTreeRootNode);
                    if (rootNode == null)
                        return null;
                    return PerThreadSymbolTreeBranch.GetAppropriate(rootNode);
                }
            }
        }

        /// <summary>
        /// Creates the data hub curves root once, on top of the node returned by
        /// symbolTreeRootGetter, and ignores the getter afterwards.
        /// </summary>
        DataHubCurvesTreeRootNode EnsureDataHubCurvesTreeRootNode(Func<SymbolTreeNodeBase> symbolTreeRootGetter)
        {
            lock (_treeLockObject)
            {
                if (_dataHubCurvesTreeRootNode == null)
                {
                    _dataHubCurvesTreeRootNode = new DataHubCurvesTreeRootNode(symbolTreeRootGetter());
                }
                return _dataHubCurvesTreeRootNode;
            }
        }

        /// <summary>
        /// Builds on the ordinary curve tree root, like LocalCurvesTreeRoot.
        /// </summary>
        public SymbolTreeBranch DataHubCurvesTreeRoot
        {
            get
            {
                lock (_treeLockObject)
                {
                    var rootNode = EnsureDataHubCurvesTreeRootNode(EnsureCurveTreeRootNode);
                    if (rootNode == null)
                        return null;
                    return PerThreadSymbolTreeBranch.GetAppropriate(rootNode);
                }
            }
        }

        /// <summary>
        /// Builds a separate curve tree root of type CurveSeries with the same inputs as the curve
        /// root. It shares the local and data hub root factories, and those factories store their
        /// nodes in single fields.
        /// </summary>
        CurveTreeNode EnsureCurveSeriesTreeRootNode()
        {
            lock (_treeLockObject)
            {
                if (_curveSeriesTreeRoot == null)
                {
                    var dataHubEnabled = this.AsFacet<DataHubSymbolsFacet>().IsDataHubEnabled;
                    var symbolTreeService = new SymbolTreeService(new AsyncSemaphore(10), Connection.GetAuthData(), ImpersonatedAs, _symbolTreeServiceAddress, _serverSet?.Environment?.Id, _avalancheConnection.BaseUris, AvalancheSettings.Default.DefaultAddress);
                    _curveSeriesTreeRoot = new CurveTreeNode(_avalancheConnection, this, new ThreadPoolSynchronizationContext(), _enabledExchanges, _enabledComponents, dataHubEnabled, _currentUsernameGetter,
                        LocalSymbolsSupported ? EnsureLocalCurvesTreeRootNode : (Func<Func<SymbolTreeNodeBase>, LocalCurvesTreeRootNode>)null, EnsureDataHubCurvesTreeRootNode, symbolTreeService, curveType: CurveType.CurveSeries);
                }
                return _curveSeriesTreeRoot;
            }
        }

        /// <summary>
        /// Returns the curve series root in the per-thread branch form, creating it first if
        /// needed.
        /// </summary>
        public SymbolTreeBranch CurveSeriesTreeRoot
        {
            get
            {
                lock (_treeLockObject)
                {
                    var rootNode = EnsureCurveSeriesTreeRootNode();
                    return PerThreadSymbolTreeBranch.GetAppropriate(rootNode);
                }
            }
        }
        #endregion // source symbol trees

        #region RootSymbols Facet

        /// <summary>
        /// Starts the shared root symbols request once; its release callback clears every
        /// per-context wrapper and the shared field, so the next GetRootSymbols starts a new
        /// request.
        /// </summary>
        void EnsureRootSymbolsRequested()
        {
            lock (_perContextCachedRootSymbols)
                if (_rootSymbols == null)
                    using (ThreadPoolSynchronizationContext.Install())
                        _rootSymbols = new LiveRootSymbolsImpl(_avalancheConnection, _enabledExchanges.Value, LocalSymbolsSupported, () =>
                        {
                            lock (_perContextCachedRootSymbols)
                            {
                                _perContextCachedRootSymbols.Clear();
                                _rootSymbols = null;
                            }
                        });
        }

        /// <summary>
        /// Gives each sync context one ref-counted wrapper over the single shared root symbols
        /// object; a repeat request from the same context increments the wrapper's count instead of
        /// creating a new one.
        /// </summary>
        public LiveRootSymbols GetRootSymbols()
        {
            lock (_perContextCachedRootSymbols)
            {
                PerContextLiveRootSymbolsWrapper alreadyAskedFromSameSyncContext = null;
                var syncContext = SyncContextKey.Current;
                if (syncContext != null && _perContextCachedRootSymbols.TryGetValue(syncContext, out alreadyAskedFromSameSyncContext))
                {
                    alreadyAskedFromSameSyncContext.IncrementRefCount();
                    return alreadyAskedFromSameSyncContext;
                }
                EnsureRootSymbolsRequested();
                if (syncContext != null)
                {
                    PerContextLiveRootSymbolsWrapper result = new PerContextLiveRootSymbolsWrapper(syncContext, _rootSymbols, () =>
                    {
                        lock (_perContextCachedRootSymbols)
                            _perContextCachedRootSymbols.Remove(syncContext);
                    });
                    _perContextCachedRootSymbols[syncContext] = result;
                    return result;
                }
                // Without a context, the caller gets the shared object directly, with one more
                // reference.
                _rootSymbols.IncrementRefCount();
                return _rootSymbols;
            }
        }
        #endregion // RootSymbols Facet

        #region RootSymbolSearch Facet

        /// <summary>
        /// Runs a root search with the trimmed string; the per-thread list is created here, and
        /// only its Value is passed to the result along with the enabled exchanges.
        /// </summary>
        public RootSymbolSearchResult RootSymbolSearch(string searchString, RootSymbolType? rootSymbolType, bool? proprietary, int criteria = 0, string selectedFolderIds = null)
        {
            searchString = searchString.Trim();
            PerThreadLiveList<RootSymbolTreeLeafImpl> perThreadLiveList = new PerThreadLiveList<RootSymbolTreeLeafImpl>(() => RootQueries.SearchRoots(_avalancheConnection, searchString, rootSymbolType, proprietary, selectedFolderIds));
            return new RootSymbolSearchResultImpl(searchString, perThreadLiveList.Value, _enabledExchanges.Value);
        }
        #endregion

        #region Time Zones Facet
        /// <summary>
        /// Keeps one TimeZonesImpl per sync context, all built from the same _timeZoneData value;
        /// nothing here removes entries.
        /// </summary>
        public TimeZones TimeZones
        {
            get
            {
                TimeZones result;
                lock (_perThreadTimeZones)
                {
                    var key = SyncContextKey.Current;
                    if (!_perThreadTimeZones.TryGetValue(key, out result))
                    {
                        result = new TimeZonesImpl(_timeZoneData.Value);
                        _perThreadTimeZones.Add(key, result);
                    }
                }
                return result;
            }
        }
        #endregion Time Zones Facet

        #region Quote Chain facet
        /// <summary>
        /// Shares a ref-counted quote chain per context and symbol; a repeat request increments the
        /// count, and the final release removes the entry.
        /// </summary>
        public QuoteChain GetQuoteChain(ChainUnderlierEntity symbol)
        {
            lock (_livingQuoteChains)
            {
                // The clone used as the key and given to the chain cannot be changed by later
                // edits to the caller's entity, which would otherwise spoil lookups.
                var symbolClone = (ChainUnderlierEntity)symbol.Clone(); // we have to detach the object from caller as users may alter the entity after use.
                var key = Tuple.Create(SyncContextKey.Current, symbolClone);
                CountedQuoteChain result;
                if (_livingQuoteChains.TryGetValue(key, out result))
                {
                    result.IncrementRefCount();
                    return result;
                }
                Action releasedCallback = () =>
                {
                    lock (_livingQuoteChains)
                        _livingQuoteChains.Remove(key);
                };
                result = new CountedQuoteChain(_connection, symbolClone, releasedCallback);
                _livingQuoteChains.Add(key, result);
                return result;
            }
        }
        #endregion Quote Chain facet

        #region Volume At Price Facet

        /// <summary>
        /// Shares a ref-counted volume-at-price series per context, symbol and interval, following
        /// the same reuse and release pattern as GetQuoteChain.
        /// </summary>
        public TimeSeries GetVolumeAtPrice(SymbolEntity symbol, int interval)
        {
            lock (_livingVolumeAtPriceSeries)
            {
                // The key and the series each receive their own clone, so neither depends on the
                // caller's entity or on the other.
                var key = Tuple.Create(SyncContextKey.Current, symbol.Clone(), interval);
                CountedVolumeAtPriceSeries result;
                if (_livingVolumeAtPriceSeries.TryGetValue(key, out result))
                {
                    result.IncrementRefCount();
                    return result;
                }
                Action releasedCallback = () => 
                {
                    lock (_livingVolumeAtPriceSeries)
                        _livingVolumeAtPriceSeries.Remove(key);
                };
                result = new CountedVolumeAtPriceSeries(_connection, symbol.Clone(), interval, releasedCallback);
                _livingVolumeAtPriceSeries.Add(key, result);
                return result;
            }
        }
        #endregion Volume At Price Facet

        #region upload price

        public bool UploadPriceSupported => LocalSymbolsSupported;

        /// <summary>
        /// Uploads a full bar with open, high, low, close, volume and open interest; the shorter
        /// overload below sends only a close.
        /// </summary>
        public UploadPriceResult UploadPrice(string symbol, DateTime date, double open, double high, double low, double close, long volume, long openInterest)
        {
            return new UploadPriceResultImpl(_connection, symbol, date, open, high, low, close, volume, openInterest);
        }

        public UploadPriceResult UploadPrice(string symbol, DateTime date, double close)
        {
            return new UploadPriceResultImpl(_connection, symbol, date, close);
        }

        #endregion // upload price

        #region chat facet

        /// <summary>
        /// Creates the chat connection on first use, using the configured connection point set if
        /// one exists and the default chat servers otherwise. It has no lock of its own; the caller
        /// shown, EnsureChatServiceHub, runs under _chatServiceLock. The connection stays stored
        /// after a hub closes, so later hubs reuse it.
        /// </summary>
        AsyncServerConnection EnsureChatServiceConnection()
        {
            if (_chatServiceConnection == null)
            {
                _chatServiceConnection = new AsyncServerConnection(AppConfig.Chat.ConnectionPointSet ?? _defaultChatServers);
                if (_userAgent != null && _userAgentParams != null)
                    _chatServiceConnection.SetUserAgent(_userAgent, _userAgentParams);

                // Auth data is applied only when present and valid, and the using block disposes
                // the auth object once it has been handed over.
                using (var auth = _connection.GetAuthData())
                    if (auth != null && auth.IsValid)
                        _chatServiceConnection.SetAuthData(auth, true);
            }
            return _chatServiceConnection;
        }

        /// <summary>
        /// Creates the chat hub on a thread-pool context when none is active. The hub reports its
        /// own closing through notifyClosed, which runs under _chatServiceLock.
        /// </summary>
        ChatServiceHub EnsureChatServiceHub()
        {
            if (_chatServiceHub == null)
            {
                Action<ChatServiceHub> notifyClosed = senderServiceHub =>
                {
                    lock (_chatServiceLock)
                    {
                        // Only the current hub clears the field when disposed; an older hub that
                        // closes late is disposed without touching the current one.
                        if (ReferenceEquals(senderServiceHub, _chatServiceHub))
                            senderServiceHub.DisposeSync(() => _chatServiceHub = null);
                        else
                        {
                            TraceExt.TraceWarning("CHAT", "Destroying a 'stray' Chat service hub.");
                            senderServiceHub.DisposeSync(Actions.Empty);
                        }
                    }
                };
                TraceExt.TraceInfo("CHAT", "Creating Chat service hub.");
                _chatServiceHub = new ChatServiceHub(EnsureChatServiceConnection(), new ThreadPoolSynchronizationContext(), notifyClosed);
            }
            return _chatServiceHub;
        }

        /// <summary>
        /// Returns the hub's per-thread chat service, creating the connection and hub under
        /// _chatServiceLock when needed.
        /// </summary>
        public Data.ChatService GetChatService()
        {
            lock (_chatServiceLock)
            {
                var hub = EnsureChatServiceHub();
                return hub.GetPerThreadService();
            }
        }

        #endregion chat facet

        #region holidays facet

        /// <summary>
        /// Returns the holidays for a symbol as a per-thread live list cached per symbol; a null
        /// symbol throws. The query keeps the rows whose Symbol matches and parses each OnDate with
        /// the invariant culture, so parsing does not depend on the machine's locale.
        /// </summary>
        public LiveList<DateTime> GetHolidays(string symbol)
        {
            ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));
            lock (_holidays)
            {
                if (_holidays.TryGetValue(symbol, out PerThreadLiveList<DateTime> result))
                    return result.Value;

                var scope = new SymbolScope { owner = this, symbol = symbol };
                result = new PerThreadLiveList<DateTime>(() => AvalancheQueries.GetHolidays(scope.owner._avalancheConnection)
                    .Where(row => row.Symbol == scope.symbol)
                    .Select(row => DateTime.Parse(row.OnDate, CultureInfo.InvariantCulture)));
                _holidays[symbol] = result;
                return result.Value;
            }
        }

        #endregion holidays facet

        /// <summary>
        /// Wraps the permissions query for a folder in an operation result object.
        /// </summary>
        public LocalSymbolsOperationResult<LocalSymbolsAccessPermission[]> GetFolderPermissions(Suid folder)
        {
            var resultQuery = LocalSymbolsQueries.GetFolderPermissions(_avalancheConnection, folder);
            return new LocalSymbolsFolderPermissionsResult(resultQuery, true);
        }

        /// <summary>
        /// Wraps the permission update for a folder in a result that reports success as a nullable
        /// bool.
        /// </summary>
        public LocalSymbolsOperationResult<bool?> SetFolderPermission(Suid folder, LocalSymbolsAccessPermission permission)
        {
            var resultQuery = LocalSymbolsQueries.SetFolderPermission(_avalancheConnection, folder, permission);
            return new LocalSymbolQuerySyncResult(resultQuery, true);
        }

        #endregion // Service requests (server->client async calls)
    }
}
