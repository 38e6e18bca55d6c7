/*
 * Wraps the result objects returned by the underlying market connection (symbol searches, symbol
 * trees, quotes, news, price formats, option analytics, chains and chat rooms) in nested classes
 * that forward each member to the wrapped Real object. Most derive from SyncStatusWrapper<T>,
 * which handles status and property-change forwarding, so these classes mainly add member
 * forwarding and dispose logic. Collections that must be wrapped element by element are built
 * lazily on first read. They are reset when Real raises PropertyChanged for that collection and
 * disposed with the wrapper. Quote wrappers filter values and change events by a hibernation
 * level, and the view-spec quote caches its nested result wrapper in the owning
 * MarketConnectionWrapper under a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Functional;
using QuadeRex.Collections;

namespace Ellevo.Data {
    /// <summary>
    /// Wrapper class for MarketConnectionProduct type.  The wrapper allows for proper disposal
    /// of objects on the connection, even if a different handle is passed.
    /// </summary>
    public partial class MarketConnectionWrapper : MarketConnection, WrappableMarketConnection, AuthTokenProviderFacet, LiveExchangeRateSourceListFacet, FieldSetFacet, NativeFrequencyFacet {

        #region WrapperClasses
        partial class SymbolSearchResultWrapper : SyncStatusWrapper<SymbolSearchResult>,
                                                  ISymbolSearchResultWrapper {

            /// <summary>
            /// Disposes the cached results only when disposing is true, but clears the field in
            /// both cases so nothing later reaches it, then lets the base finish.
            /// </summary>
            protected override void OnDispose(bool disposing) {
                if (disposing) _results?.Dispose();
                _results = null;
                base.OnDispose(disposing);
            }
        }

        /// <summary>
        /// Exposes the search results with each element wrapped as a SymbolSearchResultWrapper, so
        /// callers never receive an unwrapped result from Real.
        /// </summary>
        class SymbolSearchResultsWrapper : SyncStatusWrapper<SymbolSearchResults>, SymbolSearchResults {
            /// <summary>
            /// Stays null until Results is first read, so a result set that is never enumerated
            /// creates no element wrappers.
            /// </summary>
            EnumerableWrapper<SymbolSearchResult, ISymbolSearchResultWrapper> _results = null;

            public SymbolSearchResultsWrapper(SymbolSearchResults real) : base(real, true) {
            }

            public IEnumerable<SymbolSearchResult> Results {
                get {
                    // The collection gets a delegate that reads Real.Results plus a factory that
                    // wraps each element, rather than a fixed sequence, so a later Reset can read
                    // the source again.
                    if (_results == null) {
                        _results = new EnumerableWrapper<SymbolSearchResult, ISymbolSearchResultWrapper>(
                            () => Real.Results,
                            real => new SymbolSearchResultWrapper(real));
                    }
                    return _results;
                }
            }

            protected override void OnRealPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
                // The collection is reset before the base handler runs, so anyone notified of the
                // Results change reads the new elements. The ?. skips the reset when Results was
                // never read.
                if (e.MatchesWith(nameof(Results), true)) {
                    _results?.Reset(true);
                }
                base.OnRealPropertyChanged(sender, e);
            }

            protected override void OnDispose(bool disposing) {
                // Mirrors the single-result wrapper: the element wrappers are disposed only on an
                // explicit dispose, and the field is cleared either way.
                if (disposing) _results?.Dispose();
                _results = null;
                base.OnDispose(disposing);
            }
        }

        /// <summary>
        /// Forwards a symbol-tree path query; its folders are passed through an EnumerableProxy but
        /// are not wrapped one by one.
        /// </summary>
        class SymbolTreePathQueryResultWrapper : SyncStatusWrapper<SymbolTreePathQueryResult>, SymbolTreePathQueryResult {
            EnumerableProxy<SymbolTreeFolder> _paths = null;

            public SymbolTreePathQueryResultWrapper(SymbolTreePathQueryResult real) : base(real, true) {
            }

            public string SymbolName {
                get { return Real.SymbolName; }
            }
            public IEnumerable<SymbolTreeFolder> Paths {
                get {
                    if (_paths == null)
                        _paths = new EnumerableProxy<SymbolTreeFolder>(() => Real.Paths.ToArray());
                    return _paths;
                }
            }

            protected override void OnRealPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
                // Only a proxy that was already created is reset, because one built later reads
                // Real.Paths on its own.
                if (e.MatchesWith(nameof(Paths), true) && _paths != null) {
                    _paths.Reset();
                }
                base.OnRealPropertyChanged(sender, e);
            }

            protected override void OnDispose(bool disposing) {
                // Unlike the search wrappers, the proxy is disposed whatever the value of
                // disposing.
                _paths?.Dispose();
                _paths = null;
                base.OnDispose(disposing);
            }
        }

        class PasswordChangeResultWrapper : SyncStatusWrapper<PasswordChangeResult>, PasswordChangeResult {

            public PasswordChangeResultWrapper(PasswordChangeResult real) : base(real, false) {
            }

            public bool? Result => Real.Result;
            public int? ErrorCode => Real.ErrorCode;

            /// <summary>
            /// The base runs first so the change that carries the result still reaches subscribers.
            /// Once Result has a value, property-change forwarding is disconnected, so a password
            /// change result is followed only until it completes.
            /// </summary>
            protected override void OnRealPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
                base.OnRealPropertyChanged(sender, e);
                if (Real.Result.HasValue) DisconnectPropertyChanged(true);
            }
        }

        /// <summary>
        /// Wraps a user-defined formula leaf and also presents it as
        /// UserDefinedFormulaOverloadInfo, whether or not the real leaf implements that interface.
        /// </summary>
        class UserDefinedFormulaSymbolTreeLeafWrapper : SymbolTreeLeafWrapperBase<UserDefinedFormulaSymbolTreeLeaf>,
                                                        ISymbolTreeLeafWrapper, UserDefinedFormulaSymbolTreeLeaf,
                                                        UserDefinedFormulaOverloadInfo {
            public UserDefinedFormulaSymbolTreeLeafWrapper(UserDefinedFormulaSymbolTreeLeaf real) : base(real) {
            }

            /// <summary>
            /// Implements the base-interface Real by returning the typed Real, so code that holds
            /// the wrapper as a plain SymbolTreeLeaf wrapper reaches the same object.
            /// </summary>
            SymbolTreeLeaf IWrapper<SymbolTreeLeaf>.Real => Real;

            public string Definition => Real.Definition;
            public int? SyntaxVersion => Real.SyntaxVersion;
            public string FolderPath => Real.FolderPath;
            public string Namespace => Real.Namespace;
            public UserDefinedFormulaVisibility? Visibility => Real.Visibility;
            public Suid? OriginalParentId => Real.OriginalParentId;
            public IEnumerable<KeyValuePair<string, string>> Attributes => Real.Attributes;
            /// <summary>
            /// Returns null when the real leaf does not implement UserDefinedFormulaOverloadInfo,
            /// instead of throwing.
            /// </summary>
            bool? UserDefinedFormulaOverloadInfo.IsOverloaded => (Real as UserDefinedFormulaOverloadInfo)?.IsOverloaded;
            public Suid? Id => Real.Id;
            public bool TryGetAttributeValue(string attribute, out string value) => Real.TryGetAttributeValue(attribute, out value);
        }

        class LiveUserDefinedSymbolsListWrapper : SyncStatusWrapper<LiveList<UserDefinedFormulaSymbolTreeLeaf>>,
                                                  LiveList<UserDefinedFormulaSymbolTreeLeaf>, WithStatePush {
            /// <summary>
            /// Created on first read of Items, with each formula leaf wrapped as a
            /// UserDefinedFormulaSymbolTreeLeafWrapper.
            /// </summary>
            EnumerableWrapper<UserDefinedFormulaSymbolTreeLeaf, UserDefinedFormulaSymbolTreeLeafWrapper> _symbols = null;

            public LiveUserDefinedSymbolsListWrapper(LiveList<UserDefinedFormulaSymbolTreeLeaf> real) : base(real, false) {
            }

            public IEnumerable<UserDefinedFormulaSymbolTreeLeaf> Items {
                get {
                    if (_symbols == null) {
                        _symbols = new EnumerableWrapper<UserDefinedFormulaSymbolTreeLeaf,
                                                         UserDefinedFormulaSymbolTreeLeafWrapper>(
                            () => Real.Items,
                            real => new UserDefinedFormulaSymbolTreeLeafWrapper(real));
                    }
                    return _symbols;
                }
            }
            public int? ErrorCode => Real.ErrorCode;

            public void Refresh() => Real.Refresh();

            public StatePushMode PushState(StatePushCallback pushCallback) {
                // The helper receives both Real and this wrapper, so the state push is tried
                // against the real list on behalf of the wrapper.
                return LiveListHelpers.TryPushState(Real, pushCallback, this);
            }

            protected override void OnRealPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
                // Resets the wrapped items before the base forwards the Items change, so
                // subscribers that re-enumerate see the new leaves.
                if (e.MatchesWith(nameof(Items), true)) _symbols?.Reset(true);
                base.OnRealPropertyChanged(sender, e);
            }

            protected override void OnDispose(bool disposing) {
                // Disposes the leaf wrappers only on an explicit dispose, and drops the reference
                // either way.
                if (disposing) _symbols?.Dispose();
                _symbols = null;
                base.OnDispose(disposing);
            }
        }

        sealed class CurveDatesWrapper : SyncStatusWrapper<CurveDates>, CurveDates {

            public CurveDatesWrapper(CurveDates real) : base(real, false) {
            }

            public string Symbol => Real.Symbol;
            public ReadOnlyArray<DateTime> Dates => Real.Dates;
        }

        /// <summary>
        /// Forwards a quote while hiding its values and change notifications whenever the
        /// hibernation level is anything other than None.
        /// </summary>
        class QuoteWrapper : SyncStatusWrapper<Quote>, Quote, WithHibernationLevel {
            MarketConnectionHibernationLevel _hibernationLevel;

            public QuoteWrapper(Quote real, MarketConnectionHibernationLevel hibernationLevel) : base(real, false) {
                _hibernationLevel = hibernationLevel;
            }

            /// <summary>
            /// While hibernating this returns default(T), for example 0 for a Field&lt;double&gt;
            /// and null for a reference type, instead of asking Real.
            /// </summary>
            public T Get<T>(Field<T> field) {
                if (_hibernationLevel != MarketConnectionHibernationLevel.None) return default;
                return Real.Get(field);
            }
            public object GetSlow(Field field) {
                // GetSlow follows the same rule as Get but returns null while hibernating.
                if (_hibernationLevel != MarketConnectionHibernationLevel.None) return null;
                return Real.GetSlow(field);
            }
            /// <summary>
            /// The field list is not filtered, so callers can still see which fields exist while
            /// their values read as defaults.
            /// </summary>
            public IEnumerable<Field> Fields => Real.Fields;
            public MarketConnectionHibernationLevel HibernationLevel {
                get => _hibernationLevel;
                set {
                    // Changed is raised with a null field only when the level really changes.
                    // Subscribers are then told to read again, for example to pick up real values
                    // after the level returns to None.
                    if (_hibernationLevel != value) {
                        _hibernationLevel = value;
                        _changed?.Invoke(this, null);
                    }
                }
            }

            /// <summary>
            /// Holds the wrapper's own subscribers and is null when there are none.
            /// </summary>
            private event Action<Quote, Field> _changed = null;
            public event Action<Quote, Field> Changed {
                add {
                    // Subscriptions made after the wrapper is no longer alive are dropped without
                    // notice. Wrapper.AddHandler receives the action that attaches OnRealChanged
                    // to Real and decides when that action runs.
                    if (IsAlive) _changed = Wrapper.AddHandler(value, _changed, () => Real.Changed += OnRealChanged);
                }
                remove {
                    // Removal is not gated on IsAlive, so handlers can still be removed after
                    // disposal.
                    _changed = Wrapper.RemoveHandler(value, _changed, () => Real.Changed -= OnRealChanged);
                }
            }
            /// <summary>
            /// Notifications from Real are dropped while hibernating. Otherwise they are raised
            /// with this wrapper as the sender, so subscribers never see the real quote.
            /// </summary>
            private void OnRealChanged(Quote sender, Field field) {
                if (_hibernationLevel != MarketConnectionHibernationLevel.None) return;
                _changed?.Invoke(this, field);
            }
            protected override void OnDispose(bool disposing) {
                // Subscriber lists are cleared first, and the handlers on Real are detached only
                // on an explicit dispose.
                _changed = null;
                _fieldsChanged = null;
                if (disposing) {
                    Real.Changed -= OnRealChanged;
                    Real.FieldsChanged -= OnRealFieldsChanged;
                }
                base.OnDispose(disposing);
            }

            private event Action<Quote> _fieldsChanged = null;
            public event Action<Quote> FieldsChanged {
                add {
                    // Uses the same gating as Changed: subscriptions are ignored once the wrapper
                    // is not alive, and Wrapper.AddHandler controls attaching OnRealFieldsChanged
                    // to Real.
                    if (IsAlive) _fieldsChanged = Wrapper.AddHandler(value, _fieldsChanged, () => Real.FieldsChanged += OnRealFieldsChanged);
                }
                remove {
                    _fieldsChanged = Wrapper.RemoveHandler(value, _fieldsChanged, () => Real.FieldsChanged -= OnRealFieldsChanged);
                }
            }
            /// <summary>
            /// Unlike value changes, field-list changes are forwarded even while hibernating.
            /// </summary>
            private void OnRealFieldsChanged(Quote sender) => _fieldsChanged?.Invoke(this);
        }

        class QuoteWrapperWithViewSpec : QuoteWrapper, WithQuoteViewSpec {
            MarketConnectionWrapper _owner;

            public QuoteWrapperWithViewSpec(MarketConnectionWrapper owner, Quote real, MarketConnectionHibernationLevel hibernationLevel) : base(real, hibernationLevel) {
                // The constructor throws here, so the cast to WithQuoteViewSpec in GetViewSpec
                // cannot fail later.
                if (!(real is WithQuoteViewSpec))
                    throw new InvalidOperationException("Quote object must implement WithQuoteViewSpec interface.");
                _owner = owner;
            }

            public SynchronizedResult<QuoteViewSpec> GetViewSpec() {
                // _owner is read once into a local because OnDispose sets it to null.
                var owner = _owner;
                // After disposal the caller gets a static result in Error status instead of an
                // exception.
                if (owner == null) return SynchronizedResultHelpers.MakeStatic<QuoteViewSpec>(
                                   SynchronizationStatus.Error, "Quote object is disposed.");
                // The key pairs the result type with this quote wrapper, so each quote gets at
                // most one tracked view-spec wrapper in its owner.
                var wrapperKey = Tuple.Create(typeof(SynchronizedResult<QuoteViewSpec>), this);
                // An existing wrapper is reused. Otherwise the real view spec is wrapped and
                // registered with the owner through TrackWrapper, and the returned wrapper is
                // used.
                if (!(owner.TryGetExistingWrapper<SyncResultWrapper<QuoteViewSpec>>(wrapperKey) is SyncResultWrapper<QuoteViewSpec> wrapper)) {
                    wrapper = owner.TrackWrapper(new SyncResultWrapper<QuoteViewSpec>(
                        ((WithQuoteViewSpec)Real).GetViewSpec()), wrapperKey);
                }
                return wrapper;
            }
            protected override void OnDispose(bool disposing) {
                // Clearing the owner makes any later GetViewSpec return the Error result.
                _owner = null;
                base.OnDispose(disposing);
            }
        }

        /// <summary>
        /// Gets list behaviour from ListSyncStatusWrapper with NewsHeader elements, and adds Fetch
        /// and HaveAllData forwarded from Real.
        /// </summary>
        class NewsArticlesWrapper : ListSyncStatusWrapper<NewsArticles, NewsHeader>, NewsArticles {

            public NewsArticlesWrapper(NewsArticles real) : base(real) {
            }

            public void Fetch() => Real.Fetch();
            public bool HaveAllData => Real.HaveAllData;
        }

        /// <summary>
        /// Shared base for the text news wrappers, so the plain body and the full article forward
        /// the same four body members.
        /// </summary>
        class NewsTextArticleBodyWrapperBase<T> : SyncStatusWrapper<T>, NewsTextArticleBody where T : class, NewsTextArticleBody {

            public NewsTextArticleBodyWrapperBase(T real) : base(real, false) {
            }

            public string StoryNumber => Real.StoryNumber;
            public string Source => Real.Source;
            public string Story => Real.Story;
            public string DownloadingDescription => Real.DownloadingDescription;
        }

        class NewsTextArticleBodyWrapper : NewsTextArticleBodyWrapperBase<NewsTextArticleBody> {
            public NewsTextArticleBodyWrapper(NewsTextArticleBody real) : base(real) {
            }
        }

        /// <summary>
        /// Adds the article metadata members on top of the body members inherited from the base.
        /// </summary>
        class NewsTextArticleWrapper : NewsTextArticleBodyWrapperBase<NewsTextArticle>, NewsTextArticle {

            public NewsTextArticleWrapper(NewsTextArticle real) : base(real) {
            }

            public DateTime? Date => Real.Date;
            public string Headline => Real.Headline;
            public string[] NewsCategories => Real.NewsCategories;
            public string HRef => Real.HRef;
            public string HRefWithCredentials => Real.HRefWithCredentials;
            public string RawHRef => Real.RawHRef;
            public ArticleTypeEnum ArticleType => Real.ArticleType;
        }

        class FixedPageNewsArticleWrapper : SyncStatusWrapper<FixedPageNewsArticle>, FixedPageNewsArticle {

            public FixedPageNewsArticleWrapper(FixedPageNewsArticle real) : base(real, false) {
            }

            public string Page => Real.Page;
            public string PrevPage => Real.PrevPage;
            public string NextPage => Real.NextPage;
            public string Source => Real.Source;
            public string Headline => Real.Headline;
            public string Story => Real.Story;
            public string StoryNumber => Real.StoryNumber;
            public DateTime? Date => Real.Date;
        }

        /// <summary>
        /// Passes __fixedPageNewsArticleWrapper to the list base together with
        /// FixedPageNewsArticleWrapper as the element wrapper type.
        /// </summary>
        class FixedPageNewsArticlesWrapper : ListSyncStatusWrapper<FixedPageNewsArticles, FixedPageNewsArticle, FixedPageNewsArticleWrapper>, FixedPageNewsArticles {

            public FixedPageNewsArticlesWrapper(FixedPageNewsArticles real) : base(real, __fixedPageNewsArticleWrapper) {
            }

            public string Source => Real.Source;
            public string Page => Real.Page;
            public DateTime From => Real.From;
            public DateTime To => Real.To;
            public int? Depth => Real.Depth;
        }

        class NewsSourcesWrapper : ListSyncStatusWrapper<NewsSources, NewsSource>, NewsSources {

            public NewsSourcesWrapper(NewsSources real) : base(real) {
            }
        }

        /// <summary>
        /// The indexers, items, folders and path are returned straight from Real without wrapping.
        /// </summary>
        class FixedPageNewsTreeWrapper : SyncStatusWrapper<FixedPageNewsTree>, FixedPageNewsTree {
            public FixedPageNewsTreeWrapper(FixedPageNewsTree real) : base(real, true) {
            }

            public FixedPageTreeIndexer GetTreeIndexer() => Real.GetTreeIndexer();

            public IIndexedSet<FixedPageNewsSource> GetSourcesIndexer() => Real.GetSourcesIndexer();

            public IEnumerable<NewsSourcePage> GetPagesForSource(string source) => Real.GetPagesForSource(source);

            public IEnumerable<FixedPageNewsHeader> Items => Real.Items;
            public IEnumerable<FixedPageNewsFolder> Folders => Real.Folders;

            public string Description => Real.Description;
            public FixedPageNewsFolder Parent => Real.Parent;
            public IEnumerable<FixedPageNewsFolder> Path => Real.Path;
        }

        class LivePriceFormatWrapper : SyncStatusWrapper<LivePriceFormat>, LivePriceFormat {
            public LivePriceFormatWrapper(LivePriceFormat real) : base(real, true) {
            }
            /// <summary>
            /// Every argument, including the optional overrideFormat and separateThousands, is
            /// passed to Real unchanged.
            /// </summary>
            public string Format(double price, PriceFormatType formatType, string overrideFormat = null, bool separateThousands = false) => Real.Format(price, formatType, overrideFormat, separateThousands);
            public bool IsDecimal => Real.IsDecimal;
            public long ToLongMultiplier => Real.ToLongMultiplier;
            public int NumDecimals => Real.NumDecimals;
            public int PrimaryDenominator => Real.PrimaryDenominator;
            public int SecondaryDenominator => Real.SecondaryDenominator;
            /// <summary>
            /// Equality is decided by Real against the other format.
            /// </summary>
            public bool Equals(PriceFormat other) => Real.Equals(other);

            /// <summary>
            /// The real clone is wrapped in a new LivePriceFormatWrapper, so a clone is still
            /// handed out as a wrapper.
            /// </summary>
            public LivePriceFormat Clone() => new LivePriceFormatWrapper(Real.Clone());
        }

        /// <summary>
        /// Also declares OptionAnalyticsResult, so the same wrapper can be used wherever that
        /// interface is expected.
        /// </summary>
        class OptionAnalyticsWrapper : SyncStatusWrapper<OptionAnalytics>, OptionAnalytics, OptionAnalyticsResult  {

            public OptionAnalyticsWrapper(OptionAnalytics real) : base(real, false) {
            }

            public string Symbol => Real.Symbol;
            public string Underlier => Real.Underlier;
            public double? Strike => Real.Strike;
            public CallPut? CallPut => Real.CallPut;
            public double? Delta => Real.Delta;
            public double? Gamma => Real.Gamma;
            public double? Rho => Real.Rho;
            public double? Theta => Real.Theta;
            public double? Vega => Real.Vega;
            public double? ImpVol => Real.ImpVol;
            public double? TheoVal => Real.TheoVal;
            public OptionAnalyticsParameters Parameters => Real.Parameters;          
        }

        class LiveSymbolChainSymbolsWrapper : SyncStatusWrapper<LiveSymbolChainSymbols>, LiveSymbolChainSymbols {

            public LiveSymbolChainSymbolsWrapper(LiveSymbolChainSymbols real) : base(real, true) {
            }

            /// <summary>
            /// The symbol lists are returned directly from Real and are not wrapped.
            /// </summary>
            public IReadOnlyListEx<SymbolEntity> Symbols => Real.Symbols;
            public IReadOnlyListEx<ChainSymbolInfo> SymbolsInfo => Real.SymbolsInfo;
        }

        class LiveRootSymbolsWrapper : SyncStatusWrapper<LiveRootSymbols>, LiveRootSymbols {

            public LiveRootSymbolsWrapper(LiveRootSymbols real) : base(real, true) {
            }

            /// <summary>
            /// The roots collection comes from Real as it is.
            /// </summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<RootSymbolInfo> Roots => Real.Roots;
        }

        /// <summary>
        /// Wraps a root-symbol leaf and presents it as both a tree leaf and a RootSymbolInfo.
        /// </summary>
        class RootSymbolTreeLeafWrapper : SymbolTreeLeafWrapperBase<RootSymbolTreeLeaf>, RootSymbolTreeLeaf, RootSymbolInfo,
                                          ISymbolTreeLeafWrapper {

            public RootSymbolTreeLeafWrapper(RootSymbolTreeLeaf real) : base(real) {
            }

            /// <summary>
            /// As in the formula leaf wrapper, the base-interface Real resolves to the typed Real.
            /// </summary>
            SymbolTreeLeaf IWrapper<SymbolTreeLeaf>.Real => Real;

            public string ExchangeCode => Real.ExchangeCode;
            public string ExchangeName => Real.ExchangeName;
            public string ExchangeGroup => Real.ExchangeGroup;
            public TradingSession? TradeSession => Real.TradeSession;
            public string TradeSessionName => Real.TradeSessionName;
            public string SecurityType => Real.SecurityType;
            public bool? IsProprietary => Real.IsProprietary;
            public bool? IsOptionOnly => Real.IsOptionOnly;
            public bool? HasOptionChain => Real.HasOptionChain;

            public IEnumerable<string> AltExchanges => Real.AltExchanges;
            public string FidGroup => Real.FidGroup;

            /// <summary>
            /// Forwards ToString so any text shown for this wrapper matches the real leaf.
            /// </summary>
            public override string ToString() => Real.ToString();
        }

        /// <summary>
        /// Offers two views of the same result: root-symbol infos through RootSymbolSearchResult
        /// and market symbols through SymbolSearchResult.
        /// </summary>
        class RootSymbolSearchResultWrapper : SyncStatusWrapper<RootSymbolSearchResult>, RootSymbolSearchResult, SymbolSearchResult {
            public RootSymbolSearchResultWrapper(RootSymbolSearchResult real) : base(real, true) {
            }

            public string SearchString => Real.SearchString;

            public IEnumerable<RootSymbolInfo> Results => Real.Results;

            /// <summary>
            /// Casts Real to SymbolSearchResult, so the real result must implement that interface
            /// as well.
            /// </summary>
            IEnumerable<MarketSymbol> SymbolSearchResult.Results => ((SymbolSearchResult)Real).Results;
        }

        /// <summary>
        /// The collection and its change notifications come from
        /// ReadOnlyCollectionChangedSyncStatusWrapper, and only Refresh is added here.
        /// </summary>
        class ChatRoomsWrapper : ReadOnlyCollectionChangedSyncStatusWrapper<ChatRooms, ChatRoomInfo>, ChatRooms, IRefreshable {
            public ChatRoomsWrapper(ChatRooms real) : base(real) {
            }

            /// <summary>
            /// Refresh is reached by casting Real to IRefreshable, so the real chat room list must
            /// implement it.
            /// </summary>
            public void Refresh() => ((IRefreshable)Real).Refresh();
        }
        #endregion
    }
}
