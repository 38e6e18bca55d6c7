/*
 * Holds a fixed catalog of request descriptors. Each descriptor pairs a service name with one
 * request string, or with a pair of advise and unadvise strings. They are exposed as static
 * read-only fields of KnownRequests, so every caller that reads a field gets the same instance.
 * StaticQueryDefinition holds a single request, LiveQueryDefinition holds an advise/unadvise pair,
 * and LiveCollectionQueryDefinition adds a LiveQueryUpdateStrategy to that pair. Every descriptor
 * also records a DontSendFields flag and an optional QueryVersion; the shorter constructors leave
 * these at false and null. StaticQueryDefinition.Async derives a fresh AsyncQueryDefinition that
 * carries the service, request and version but not the flag.
 */
namespace Ellevo.Connectivity.IpcClient
{
    using System.Diagnostics.Contracts;

    /// <summary>
    /// None of the static fields refers to another, so their textual initialization order carries
    /// no dependency. A request is identified by its service and request strings together:
    /// ChangePassword and ChangeUserPassword below share the request string CHANGE_PASSWORD but
    /// live under different services.
    /// </summary>
    public static class KnownRequests
    {
        #region Public Fields

        /// <summary>
        /// The two-argument constructor leaves DontSendFields false and QueryVersion null. Most
        /// static entries in this catalog are built this way.
        /// </summary>
        public static readonly StaticQueryDefinition GetFieldInformation = new StaticQueryDefinition("Quote", "GET_FID_INFORMATION");
        public static readonly StaticQueryDefinition GetNews = new StaticQueryDefinition("News", "GET_NEWS");
        /// <summary>
        /// A live collection descriptor stores the advise string next to the unadvise string that
        /// ends the same subscription. This one shares the News service with GetNews above.
        /// </summary>
        public static readonly LiveCollectionQueryDefinition AdviseNews = new LiveCollectionQueryDefinition("News", "ADVISE_NEWS", "UNADVISE_NEWS");
        /// <summary>
        /// The named argument selects the three-argument constructor, so DontSendFields becomes
        /// true while QueryVersion stays null.
        /// </summary>
        public static readonly StaticQueryDefinition GetNewsDirectory = new StaticQueryDefinition("News", "GET_NEWS_DIRECTORY", dontSendFields: true);
        public static readonly StaticQueryDefinition GetQuotes = new StaticQueryDefinition("Quote", "GET_QUOTE");
        public static readonly StaticQueryDefinition GetChain = new StaticQueryDefinition("Quote", "GET_CHAIN");
        public static readonly StaticQueryDefinition GetHistoricalTick = new StaticQueryDefinition("Quote", "GET_HISTORICAL_TICK");
        /// <summary>
        /// The positional false plus queryVersion: 2 selects the four-argument constructor.
        /// DontSendFields stays false and QueryVersion becomes 2, and GetIntraday.Async later
        /// copies that 2 into the AsyncQueryDefinition it builds.
        /// </summary>
        public static readonly StaticQueryDefinition GetIntraday = new StaticQueryDefinition("Quote", "GET_INTRADAY", false, queryVersion: 2);
        public static readonly StaticQueryDefinition GetIntradayVolumeAtPrice = new StaticQueryDefinition("Quote", "GET_INTRADAY_VAP", false, queryVersion: 2);
        public static readonly StaticQueryDefinition GetDaily = new StaticQueryDefinition("Quote", "GET_DAILY");
        public static readonly StaticQueryDefinition GetDailyDataRange = new StaticQueryDefinition("Quote", "GET_DAILY_DATA_RANGE");
        /// <summary>
        /// MarketScript reuses one string for the one-shot request here and for the advise side of
        /// the two live descriptors below. Only the descriptor type separates the three entries,
        /// not the strings they carry.
        /// </summary>
        public static readonly StaticQueryDefinition MarketScriptQuery = new StaticQueryDefinition("MarketScript", "MarketScript");
        /// <summary>
        /// The unadvise string is the bare UNADVISE rather than a request-specific UNADVISE_ name.
        /// </summary>
        public static readonly LiveQueryDefinition MarketScriptSubscription = new LiveQueryDefinition("MarketScript", "MarketScript", "UNADVISE");
        /// <summary>
        /// Same service and strings as MarketScriptSubscription, but built as a collection
        /// descriptor, which also carries the default UpdateStrategy.
        /// </summary>
        public static readonly LiveCollectionQueryDefinition MarketScriptCollectionSubscription = new LiveCollectionQueryDefinition("MarketScript", "MarketScript", "UNADVISE");
        public static readonly StaticQueryDefinition GetSeasonal = new StaticQueryDefinition("Quote", "GET_SEASONAL");
        /// <summary>
        /// LiveQueryDefinition has no UpdateStrategy field, unlike the collection descriptors such
        /// as AdviseChain below.
        /// </summary>
        public static readonly LiveQueryDefinition AdviseQuote = new LiveQueryDefinition("Quote", "ADVISE_QUOTE", "UNADVISE_QUOTE");
        public static readonly StaticQueryDefinition GetOptionAnalytics = new StaticQueryDefinition("Quote", "GET_OPTION_ANALYTICS_MULTIPLE");
        public static readonly LiveCollectionQueryDefinition AdviseOptionAnalytics = new LiveCollectionQueryDefinition("Quote", "ADVISE_OPTION_ANALYTICS_MULTIPLE", "UNADVISE_OPTION_ANALYTICS_MULTIPLE");
        public static readonly StaticQueryDefinition GetOptionAnalyticsSingle = new StaticQueryDefinition("Quote", "GET_OPTION_ANALYTICS_SINGLE");
        public static readonly LiveQueryDefinition AdviseOptionAnalyticsSingle = new LiveQueryDefinition("Quote", "ADVISE_OPTION_ANALYTICS_SINGLE", "UNADVISE_OPTION_ANALYTICS_SINGLE");
        public static readonly LiveCollectionQueryDefinition AdviseChain = new LiveCollectionQueryDefinition("Quote", "ADVISE_CHAIN", "UNADVISE_CHAIN");
        public static readonly LiveCollectionQueryDefinition AdviseHistoricalTick = new LiveCollectionQueryDefinition("Quote", "ADVISE_HISTORICAL_TICK", "UNADVISE_HISTORICAL_TICK");
        /// <summary>
        /// This is the live counterpart of GetIntraday with the same version 2. It goes through the
        /// five-argument constructor, which leaves UpdateStrategy at its enum default.
        /// </summary>
        public static readonly LiveCollectionQueryDefinition AdviseIntraday = new LiveCollectionQueryDefinition("Quote", "ADVISE_INTRADAY", "UNADVISE_INTRADAY", false, queryVersion: 2);
        public static readonly LiveCollectionQueryDefinition AdviseIntradayVolumeAtPrice = new LiveCollectionQueryDefinition("Quote", "ADVISE_INTRADAY_VAP", "UNADVISE_INTRADAY_VAP", false, queryVersion: 2);
        public static readonly LiveCollectionQueryDefinition AdviseDaily = new LiveCollectionQueryDefinition("Quote", "ADVISE_DAILY", "UNADVISE_DAILY");
        public static readonly StaticQueryDefinition GetCurrencyCodes = new StaticQueryDefinition("Quote", "GET_CURRENCY_CODES");
        public static readonly StaticQueryDefinition GetUnitCodes = new StaticQueryDefinition("Quote", "GET_UNIT_CONVERSION_CODES");
        public static readonly StaticQueryDefinition GetCrossCurrencyGrid = new StaticQueryDefinition("Quote", "GET_CROSS_CURRENCY_GRID");
        public static readonly StaticQueryDefinition GetExchangeRateCurrencyList = new StaticQueryDefinition("Quote", "GET_EXCHANGE_RATE_CURRENCY_LIST", dontSendFields: true);
        public static readonly StaticQueryDefinition GetExchangeRateSourceCurrencyList = new StaticQueryDefinition("Quote", "GET_EXCHANGE_RATE_SOURCE_CURRENCY_LIST", dontSendFields: true);
        public static readonly StaticQueryDefinition GetOptionAnalyticsModels = new StaticQueryDefinition("Quote", "GET_OPTION_ANALYTICS_MODELS", dontSendFields: true);
        public static readonly StaticQueryDefinition GetSymbolUnitConversions = new StaticQueryDefinition("Quote", "GET_SYMBOL_UNIT_CONVERSIONS", dontSendFields: true);
        public static readonly StaticQueryDefinition GetCorrections = new StaticQueryDefinition("Quote", "GET_CORRECTIONS");
        public static readonly StaticQueryDefinition GetChainSymbols = new StaticQueryDefinition("Quote", "GET_CHAIN_SYMBOLS");
        public static readonly StaticQueryDefinition GetForwardCurve = new StaticQueryDefinition("Quote", "GET_FORWARD_CURVE");
        /// <summary>
        /// This is the only entry built with the six-argument constructor. QueryVersion is passed
        /// as null explicitly and UpdateStrategy is set to Overwrite; every other collection
        /// descriptor keeps the enum's default strategy.
        /// </summary>
        public static readonly LiveCollectionQueryDefinition AdviseForwardCurve = new LiveCollectionQueryDefinition("Quote", "ADVISE_FORWARD_CURVE", "UNADVISE_FORWARD_CURVE", false, null, LiveQueryUpdateStrategy.Overwrite);
        public static readonly StaticQueryDefinition GetDailyCurve = new StaticQueryDefinition("Quote", "GET_DAILY_CURVE");
        public static readonly StaticQueryDefinition GetFillMethods = new StaticQueryDefinition("Quote", "GET_FILL_METHODS");
        public static readonly StaticQueryDefinition GetFillFrequencies = new StaticQueryDefinition("Quote", "GET_FILL_FREQUENCIES");
        public static readonly StaticQueryDefinition GetAverageTypes = new StaticQueryDefinition("Quote", "GET_AVERAGE_TYPES");
        public static readonly StaticQueryDefinition GetLeadLagPeriodTypes = new StaticQueryDefinition("Quote", "GET_LEADLAG_PERIODTYPES");
        public static readonly StaticQueryDefinition GetContinuousAdjustmentTypes = new StaticQueryDefinition("Quote", "GET_CONTINUOUS_ADJUSTMENT_TYPES");
        public static readonly StaticQueryDefinition GetCurveValueTypes = new StaticQueryDefinition("Quote", "GET_CURVE_VALUE_TYPES", dontSendFields: true);
        /// <summary>
        /// The SymbolSet entries start here. Only GetDefaultSymbolTree sets DontSendFields; the
        /// tree, leaves, search and metadata requests keep the default false.
        /// </summary>
        public static readonly StaticQueryDefinition GetDefaultSymbolTree = new StaticQueryDefinition("SymbolSet", "GET_DEFAULT_SYMBOL_TREE", dontSendFields: true);
        public static readonly StaticQueryDefinition GetSymbolTree = new StaticQueryDefinition("SymbolSet", "GET_SYMBOL_TREE");
        public static readonly StaticQueryDefinition GetSymbolTreeLeaves = new StaticQueryDefinition("SymbolSet", "GET_SYMBOL_TREE_LEAVES");
        public static readonly StaticQueryDefinition SearchSymbols = new StaticQueryDefinition("SymbolSet", "SEARCH_SYMBOLS");
        public static readonly StaticQueryDefinition GetPermissionedRoots = new StaticQueryDefinition("SymbolSet", "GET_PERMISSIONED_ROOTS");
        public static readonly StaticQueryDefinition GetSymbolMetaData = new StaticQueryDefinition("SymbolSet", "GET_SYMBOL_METADATA");
        public static readonly StaticQueryDefinition GetSymbolExplorerBranch = new StaticQueryDefinition("SymbolSet", "GET_SYMBOL_EXPLORER_BRANCH");
        public static readonly StaticQueryDefinition GetPermissionedNewsSources = new StaticQueryDefinition("UserProfile", "GET_PERMISSIONED_NEWS_SOURCES");
        /// <summary>
        /// This is the Authentication form of CHANGE_PASSWORD. The UserProfile form further down is
        /// a separate descriptor because its service differs.
        /// </summary>
        public static readonly StaticQueryDefinition ChangePassword = new StaticQueryDefinition("Authentication", "CHANGE_PASSWORD");
        public static readonly StaticQueryDefinition SendAccessToken = new StaticQueryDefinition("Authentication", "SEND_ACCESS_TOKEN");
        public static readonly StaticQueryDefinition GetMvUserProfile = new StaticQueryDefinition("UserProfile", "GET_MV_USER_PROFILE", dontSendFields: true);
        public static readonly StaticQueryDefinition GetUserDefinedSymbols = new StaticQueryDefinition("UserProfile", "GET_USER_DEFINED_SYMBOLS", dontSendFields: true);
        public static readonly StaticQueryDefinition SaveUserDefinedSymbol = new StaticQueryDefinition("UserProfile", "SAVE_USER_DEFINED_SYMBOL");
        public static readonly StaticQueryDefinition GetReferencedByUserSymbols = new StaticQueryDefinition("UserProfile", "GET_REFERENCED_BY_USER_SYMBOLS");
        public static readonly StaticQueryDefinition DeleteUserDefinedSymbol = new StaticQueryDefinition("UserProfile", "DELETE_USER_DEFINED_SYMBOL");
        public static readonly StaticQueryDefinition GetUserSymbolPrefix = new StaticQueryDefinition("UserProfile", "GET_USER_SYMBOL_PREFIX", dontSendFields: true);
        public static readonly StaticQueryDefinition ValidateUserDefinedSymbol = new StaticQueryDefinition("Quote", "VALIDATE_USER_SYMBOL");
        public static readonly StaticQueryDefinition GetPermissionedItems = new StaticQueryDefinition("UserProfile", "GET_PERMISSIONED_ITEMS");
        public static readonly StaticQueryDefinition GetExchangeTimeZone = new StaticQueryDefinition("UserProfile", "GET_EXCHANGE_TIME_ZONE");
        /// <summary>
        /// This is the only LiveQueryDefinition with DontSendFields true. It uses the four-argument
        /// constructor, so QueryVersion stays null.
        /// </summary>
        public static readonly LiveQueryDefinition AdvisePerformanceSummaryUpdates = new LiveQueryDefinition("Performance", "ADVISE_PERFORMANCE_SUMMARY_UPDATES", "UNADVISE_PERFORMANCE_SUMMARY_UPDATES", true);
        public static readonly StaticQueryDefinition GetUsers = new StaticQueryDefinition("UserProfile", "GET_USERS");
        public static readonly StaticQueryDefinition GetActiveUsers = new StaticQueryDefinition("UserProfile", "GET_ACTIVE_USERS", dontSendFields: true);
        public static readonly StaticQueryDefinition GetUserGroup = new StaticQueryDefinition("UserProfile", "GET_USER_GROUP", dontSendFields: true);
        /// <summary>
        /// The request string is stored verbatim as GET_PAGE2; nothing in these classes derives
        /// request strings from field names.
        /// </summary>
        public static readonly StaticQueryDefinition GetPage = new StaticQueryDefinition("UserProfile", "GET_PAGE2");
        public static readonly StaticQueryDefinition SavePriceAlert = new StaticQueryDefinition("UserProfile", "SAVE_PRICE_ALERT", dontSendFields: true);
        public static readonly StaticQueryDefinition DeletePriceAlert = new StaticQueryDefinition("UserProfile", "DELETE_PRICE_ALERT", dontSendFields: true);
        public static readonly StaticQueryDefinition GetPriceAlerts = new StaticQueryDefinition("UserProfile", "GET_PRICE_ALERTS", dontSendFields: true);
        public static readonly StaticQueryDefinition GetNewsAlerts = new StaticQueryDefinition("UserProfile", "GET_NEWS_ALERTS", dontSendFields: true);
        public static readonly StaticQueryDefinition GetRootsByExchange = new StaticQueryDefinition("UserProfile", "GET_ROOTS_BY_EXCHANGE", dontSendFields: true);
        public static readonly StaticQueryDefinition GetEntityStatistics = new StaticQueryDefinition("Performance", "GET_ENTITY_STATISTICS", dontSendFields: true);
        /// <summary>
        /// The two FeedHandler entries describe only service and request. Like every descriptor
        /// here, they carry no payload.
        /// </summary>
        public static readonly StaticQueryDefinition PutPrice = new StaticQueryDefinition("FeedHandler", "PUT_PRICE");
        public static readonly StaticQueryDefinition PutNews = new StaticQueryDefinition("FeedHandler", "PUT_NEWS");
        public static readonly StaticQueryDefinition GetWorkspace = new StaticQueryDefinition("UserProfile", "GET_WORKSPACE");
        public static readonly StaticQueryDefinition SaveUserGroup = new StaticQueryDefinition("UserProfile", "SAVE_USER_GROUP");
        public static readonly StaticQueryDefinition SaveUserInfo = new StaticQueryDefinition("UserProfile", "SAVE_USER_INFO");
        public static readonly StaticQueryDefinition GetUserInfo = new StaticQueryDefinition("UserProfile", "GET_USER_INFO", dontSendFields: true);
        public static readonly StaticQueryDefinition ChangeUserPassword = new StaticQueryDefinition("UserProfile", "CHANGE_PASSWORD");
        public static readonly StaticQueryDefinition KillUser = new StaticQueryDefinition("UserProfile", "KILL_USER");
        public static readonly StaticQueryDefinition ExpireUserPassword = new StaticQueryDefinition("UserProfile", "EXPIRE_USER_PASSWORD_NOW");
        public static readonly StaticQueryDefinition SaveUserPage = new StaticQueryDefinition("UserProfile", "SAVE_PAGE");
        public static readonly StaticQueryDefinition DeleteUserPage = new StaticQueryDefinition("UserProfile", "DELETE_PAGE");
        public static readonly StaticQueryDefinition SaveWorkSpace = new StaticQueryDefinition("UserProfile", "SAVE_WORKSPACE");
        public static readonly StaticQueryDefinition GetCustomerList = new StaticQueryDefinition("UserProfile", "GET_CUSTOMER_LIST", dontSendFields: true);
        public static readonly StaticQueryDefinition GetPasswordRules = new StaticQueryDefinition("UserProfile", "GET_PASSWORD_RULES");
        public static readonly StaticQueryDefinition GetPwdLoginTries = new StaticQueryDefinition("UserProfile", "GET_PWD_LOGIN_TRIES", dontSendFields: true);
        public static readonly StaticQueryDefinition SetPwdLoginTries = new StaticQueryDefinition("UserProfile", "SET_PWD_LOGIN_TRIES");
        public static readonly StaticQueryDefinition SetPasswordRules = new StaticQueryDefinition("UserProfile", "SET_PASSWORD_RULES");
        public static readonly StaticQueryDefinition EnablePasswordAging = new StaticQueryDefinition("UserProfile", "ENABLE_PASSWORD_AGING");
        public static readonly StaticQueryDefinition DisablePasswordAging = new StaticQueryDefinition("UserProfile", "DISABLE_PASSWORD_AGING");
        /// <summary>
        /// This is the single entry for the Server service.
        /// </summary>
        public static readonly StaticQueryDefinition SendSystemMessage = new StaticQueryDefinition("Server", "SEND_SYSTEM_MESSAGE");
        /// <summary>
        /// These two Chat entries are collection subscriptions with the conventional
        /// ADVISE_/UNADVISE_ string pairs.
        /// </summary>
        public static readonly LiveCollectionQueryDefinition AdviseParticipants = new LiveCollectionQueryDefinition("Chat", "ADVISE_PARTICIPANTS", "UNADVISE_PARTICIPANTS");
        public static readonly LiveCollectionQueryDefinition AdviseInvitations = new LiveCollectionQueryDefinition("Chat", "ADVISE_INVITATIONS", "UNADVISE_INVITATIONS");
        public static readonly StaticQueryDefinition GetChatRooms = new StaticQueryDefinition("UserProfile", "GET_CHAT_ROOMS");
        public static readonly StaticQueryDefinition AssignUserToChatRoom = new StaticQueryDefinition("UserProfile", "ASSIGN_USER_TO_CHAT_ROOM");
        public static readonly StaticQueryDefinition RemoveUserFromChatRoom = new StaticQueryDefinition("UserProfile", "UNASSIGN_USER_FROM_CHAT_ROOM");
        public static readonly StaticQueryDefinition GetPermanentChatRooms = new StaticQueryDefinition("Chat", "GET_PERMANENT_CHAT_ROOMS", dontSendFields: true);
        public static readonly StaticQueryDefinition DeleteChatRoom = new StaticQueryDefinition("Chat", "DELETE_CHAT_ROOM");
        public static readonly StaticQueryDefinition CreateChatRoom = new StaticQueryDefinition("Chat", "CREATE_CHAT_ROOM");
        public static readonly StaticQueryDefinition CreatePrivateChatRoom = new StaticQueryDefinition("Chat", "CREATE_PRIVATE_CHAT_ROOM", dontSendFields: true);
        /// <summary>
        /// Joining and leaving a chat room form the advise and unadvise pair of one collection
        /// descriptor. Its unadvise string does not follow the UNADVISE_ pattern used by most live
        /// entries.
        /// </summary>
        public static readonly LiveCollectionQueryDefinition JoinChatRoom = new LiveCollectionQueryDefinition("Chat", "JOIN_CHAT_ROOM", "LEAVE_CHAT_ROOM");
        public static readonly StaticQueryDefinition DoesChatRoomExist = new StaticQueryDefinition("Chat", "DOES_CHAT_ROOM_EXIST");
        public static readonly StaticQueryDefinition GetChatMembers = new StaticQueryDefinition("Chat", "GET_CHAT_MEMBERS", dontSendFields: true);
        public static readonly StaticQueryDefinition Invite = new StaticQueryDefinition("Chat", "INVITE");
        public static readonly StaticQueryDefinition SendChatMessage = new StaticQueryDefinition("Chat", "SEND_CHAT_MESSAGE");
        public static readonly StaticQueryDefinition GetChatMessages = new StaticQueryDefinition("Chat", "GET_CHAT_MESSAGES", dontSendFields: true);
        public static readonly StaticQueryDefinition UpdateUserChatInfo = new StaticQueryDefinition("Chat", "UPDATE_USER_CHAT_INFO");
        /// <summary>
        /// GET_TABLE, the ADVISE_TABLE/UNADVISE_TABLE pair and GET_TABLE_BATCH all sit under the
        /// Quote service.
        /// </summary>
        public static readonly StaticQueryDefinition GetTable = new StaticQueryDefinition("Quote", "GET_TABLE");
        public static readonly LiveCollectionQueryDefinition AdviseTable = new LiveCollectionQueryDefinition("Quote", "ADVISE_TABLE", "UNADVISE_TABLE");
        public static readonly StaticQueryDefinition GetTableBatch = new StaticQueryDefinition("Quote", "GET_TABLE_BATCH");
        /// <summary>
        /// The Calendar service appears only here, with GET_QUOTED_DAYS stored as given.
        /// </summary>
        public static readonly StaticQueryDefinition GetCalendarDays = new StaticQueryDefinition("Calendar", "GET_QUOTED_DAYS");
        /// <summary>
        /// All four API entries at the end of the catalog set DontSendFields true.
        /// </summary>
        public static readonly StaticQueryDefinition EnumServices = new StaticQueryDefinition("API", "ENUM_SERVICES", dontSendFields: true);
        public static readonly StaticQueryDefinition EnumRequests = new StaticQueryDefinition("API", "ENUM_SERVICE_REQUESTS", dontSendFields: true);
        public static readonly StaticQueryDefinition EnumRequestFields = new StaticQueryDefinition("API", "ENUM_REQUEST_FIELDS", dontSendFields: true);
        public static readonly StaticQueryDefinition EnumRequestConditions = new StaticQueryDefinition("API", "ENUM_REQUEST_CONDITIONS", dontSendFields: true);

        #endregion
    }

    /// <summary>
    /// Describes a one-shot request. The constructors chain from the shortest upward, so each
    /// stores one more setting on top of what the shorter one stored, and unspecified settings keep
    /// their defaults.
    /// </summary>
    public class StaticQueryDefinition
    {
        /// <summary>
        /// Stores both names without any checks, so a null or empty service or request is kept as
        /// given. DontSendFields stays false and QueryVersion stays null.
        /// </summary>
        public StaticQueryDefinition(string service, string request)
        {
            _service = service;
            _request = request;
        }

        /// <summary>
        /// Chains to the two-argument constructor first, so the names are set before the flag.
        /// </summary>
        public StaticQueryDefinition(string service, string request, bool dontSendFields)
            : this(service, request)
        {
            DontSendFields = dontSendFields;
        }

        /// <summary>
        /// Chains through the three-argument constructor and then sets the version. Passing null
        /// gives the same object state as calling the three-argument form.
        /// </summary>
        public StaticQueryDefinition(string service, string request, bool dontSendFields, int? queryVersion)
            : this(service, request, dontSendFields)
        {
            this.QueryVersion = queryVersion;
        }

        /// <summary>
        /// These backing fields are readonly, so Service and Request cannot change after
        /// construction. That is what lets KnownRequests hand the same instances to every caller.
        /// </summary>
        private readonly string _service;
        private readonly string _request;

        /// <summary>
        /// Public readonly fields are used here rather than properties, and they are assigned only
        /// by the constructors that take them.
        /// </summary>
        public readonly bool DontSendFields;
        public readonly int? QueryVersion;

        public string Service
        {
            get
            {
                return _service;
            }
        }

        public string Request
        {
            get
            {
                return _request;
            }
        }

        /// <summary>
        /// Builds a new AsyncQueryDefinition on every read, so two reads return distinct instances
        /// with equal contents. DontSendFields is not passed on, because AsyncQueryDefinition has
        /// no such field.
        /// </summary>
        public AsyncQueryDefinition Async
        {
            get
            {
                return new AsyncQueryDefinition(Service, Request, QueryVersion);
            }
        }
    }

    /// <summary>
    /// Carries the service, request and optional version for the async form of a request. Instances
    /// come from StaticQueryDefinition.Async or from direct construction.
    /// </summary>
    public class AsyncQueryDefinition
    {
        /// <summary>
        /// Leaves QueryVersion null, matching what Async produces for entries built without a
        /// version.
        /// </summary>
        public AsyncQueryDefinition(string service, string request)
        {
            _service = service;
            _request = request;
        }

        /// <summary>
        /// Chains to the two-argument constructor, then stores the version. For example,
        /// GetIntraday.Async arrives here with 2 and GetQuotes.Async with null.
        /// </summary>
        public AsyncQueryDefinition(string service, string request, int? queryVersion)
            : this(service, request)
        {
            this.QueryVersion = queryVersion;
        }

        private readonly string _service;
        private readonly string _request;

        /// <summary>
        /// This is null unless the three-argument constructor received a value.
        /// </summary>
        public readonly int? QueryVersion;

        public string Service
        {
            get
            {
                return _service;
            }
        }

        public string Request
        {
            get
            {
                return _request;
            }
        }
    }

    /// <summary>
    /// Describes a single-item subscription as an advise string plus the unadvise string that ends
    /// it. Unlike the other descriptors, its three constructors do not chain: each assigns every
    /// field itself, so a new field must be set in all three.
    /// </summary>
    public class LiveQueryDefinition
    {
        /// <summary>
        /// DontSendFields is assigned false explicitly and QueryVersion stays null.
        /// </summary>
        public LiveQueryDefinition(string service, string advise, string unadvise)
        {
            _service = service;
            _advise = advise;
            _unadvise = unadvise;
            DontSendFields = false;
        }

        /// <summary>
        /// Same as the three-argument form except that the caller supplies the flag. QueryVersion
        /// is still left null.
        /// </summary>
        public LiveQueryDefinition(string service, string advise, string unadvise, bool dontSendFields)
        {
            _service = service;
            _advise = advise;
            _unadvise = unadvise;
            DontSendFields = dontSendFields;
        }

        /// <summary>
        /// This is the only LiveQueryDefinition constructor that assigns QueryVersion. None of the
        /// catalog entries calls it.
        /// </summary>
        public LiveQueryDefinition(string service, string advise, string unadvise, bool dontSendFields, int? queryVersion)
        {
            _service = service;
            _advise = advise;
            _unadvise = unadvise;
            DontSendFields = dontSendFields;
            QueryVersion = queryVersion;
        }

        /// <summary>
        /// The readonly backing fields for Service, Advise and Unadvise keep the descriptor
        /// unchanged after construction.
        /// </summary>
        private readonly string _service;
        private readonly string _advise;
        private readonly string _unadvise;

        public readonly bool DontSendFields;
        public readonly int? QueryVersion;

        public string Service
        {
            get
            {
                return _service;
            }
        }

        public string Advise
        {
            get
            {
                return _advise;
            }
        }

        public string Unadvise
        {
            get
            {
                return _unadvise;
            }
        }
    }

    /// <summary>
    /// Describes a subscription to a collection. The service, the advise and unadvise strings, the
    /// flag, the optional version and the update strategy are all public readonly fields, fixed
    /// once a constructor returns.
    /// </summary>
    public class LiveCollectionQueryDefinition
    {
        /// <summary>
        /// UpdateStrategy is not assigned here, so it holds default(LiveQueryUpdateStrategy), the
        /// enum's zero value. The same holds for every constructor except the six-argument one.
        /// </summary>
        public LiveCollectionQueryDefinition(string service, string advise, string unadvise)
        {
            Service = service;
            Advise = advise;
            Unadvise = unadvise;
            DontSendFields = false;
        }

        /// <summary>
        /// Chains to the three-argument constructor, which first writes false, and then overwrites
        /// the flag with the caller's value.
        /// </summary>
        public LiveCollectionQueryDefinition(string service, string advise, string unadvise, bool dontSendFields)
            : this(service, advise, unadvise)
        {
            DontSendFields = dontSendFields;
        }

        /// <summary>
        /// Chains through the four-argument constructor and adds only the version. AdviseIntraday
        /// and AdviseIntradayVolumeAtPrice use it with 2.
        /// </summary>
        public LiveCollectionQueryDefinition(string service, string advise, string unadvise, bool dontSendFields, int? queryVersion)
            : this(service, advise, unadvise, dontSendFields)
        {
            QueryVersion = queryVersion;
        }

        /// <summary>
        /// Chains through the four-argument constructor rather than the five-argument one, so it
        /// assigns QueryVersion itself before UpdateStrategy. AdviseForwardCurve is the only
        /// catalog entry that reaches it.
        /// </summary>
        public LiveCollectionQueryDefinition(string service, string advise, string unadvise, bool dontSendFields, int? queryVersion, LiveQueryUpdateStrategy updateStrategy)
            : this(service, advise, unadvise, dontSendFields)
        {
            QueryVersion = queryVersion;
            UpdateStrategy = updateStrategy;
        }

        public readonly string Service;
        public readonly string Advise;
        public readonly string Unadvise;
        public readonly bool DontSendFields;
        public readonly int? QueryVersion;
        /// <summary>
        /// Set only by the six-argument constructor; every other constructor leaves the enum
        /// default.
        /// </summary>
        public readonly LiveQueryUpdateStrategy UpdateStrategy;
    }
}
