/*
 * Turns query definitions into query objects bound to a connection, all as extension methods on
 * IAsyncServerConnection. Four generic builders copy a definition's values into the constructor of
 * StaticQuery, LiveQuery, LiveCollectionQuery or AsyncQuery. The definition's type decides at
 * compile time which RequestAsync overload runs. Every named request below is a one-line wrapper
 * that passes a fixed KnownRequests definition to one of these builders, with KnownFields as the
 * row type, so the builders are the only place where definitions are mapped onto constructors. The
 * table helpers instead wrap a KnownFields predicate in a table result object, and nothing is
 * cached: each call constructs a new object.
 */
using QuadeRex;
using System;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The class holds no state, and every member is a static extension method, so callers write
    /// connection.GetQuotes() and get a new query object on each call. Changing a builder's
    /// argument mapping changes every named wrapper that goes through it.
    /// </summary>
    public static class QueryGenerators
    {
        // static queries   
        public static StaticQuery<T> RequestBlocking<T>(this IAsyncServerConnection connection, StaticQueryDefinition def)
        {
            // Service, Request and QueryVersion are copied from the definition unchanged, and only
            // DontSendFields is converted. True becomes an empty string for overrideSendFields and
            // false becomes null. So a definition with DontSendFields = true builds the query with
            // overrideSendFields "", and one with false builds it with null. The same empty string
            // is what AdviseParticipants and its neighbours later pass to OverrideSendFields.
            return new StaticQuery<T>(connection,
                                      def.Service,
                                      def.Request,
                                      queryVersion: def.QueryVersion,
                                      overrideSendFields: def.DontSendFields ? "" : null);
        }

        /// <summary>
        /// This builder returns only the awaitable form. The StaticQuery is constructed, then its
        /// Awaitable property is read, and the StaticQuery reference itself is not returned, so the
        /// caller reaches the query only through the AwaitableQuery.
        /// </summary>
        public static AwaitableQuery<T> RequestAwaitable<T>(this IAsyncServerConnection connection, StaticQueryDefinition def)
        {
            // The arguments match RequestBlocking exactly, including the rule that DontSendFields
            // becomes an empty string or null. If one mapping changes, the other must change too,
            // or the two entry points will build differently configured queries from the same
            // definition.
            return new StaticQuery<T>(connection,
                                      def.Service,
                                      def.Request,
                                      queryVersion: def.QueryVersion,
                                      overrideSendFields: def.DontSendFields ? "" : null).Awaitable;
        }
        /// <summary>
        /// LiveQuery : Advise query (one row)
        /// </summary>
        public static LiveQuery<T> RequestAsync<T>(this IAsyncServerConnection connection, LiveQueryDefinition def) where T : new()
        {
            // Unlike the static builders, this one passes DontSendFields straight through as
            // overrideSendFields without converting it to a string, so the LiveQuery constructor
            // receives the flag itself. The definition's Advise and Unadvise values are both
            // handed to the constructor, in that order. All three RequestAsync overloads require T
            // : new(), so KnownFields, which every wrapper below uses, has a public parameterless
            // constructor.
            return new LiveQuery<T>(connection,
                                    def.Service,
                                    def.Advise,
                                    def.Unadvise,
                                    dontSendFields: def.DontSendFields,
                                    queryVersion: def.QueryVersion);
        }

        /// <summary>
        /// LiveCollectionQuery : Advise query (multiple rows)
        /// </summary>
        public static LiveCollectionQuery<T> RequestAsync<T>(this IAsyncServerConnection connection, LiveCollectionQueryDefinition def) where T : new()
        {
            // This builder passes Advise, Unadvise, QueryVersion and UpdateStrategy, but no
            // send-fields argument at all, so it never sets an override. UpdateStrategy is the
            // only value mapped here that no other builder uses. Collection wrappers that need an
            // override chain OverrideSendFields("") onto the result instead.
            return new LiveCollectionQuery<T>(connection,
                                              def.Service,
                                              def.Advise,
                                              def.Unadvise,
                queryVersion: def.QueryVersion,
                updateStrategy: def.UpdateStrategy);
        }

        /// <summary>
        /// AsyncQuery : (multiple rows)
        /// </summary>
        public static AsyncQuery<T> RequestAsync<T>(this IAsyncServerConnection connection, AsyncQueryDefinition def) where T : new()
        {
            // This builder makes a request-only query: just Service, Request and QueryVersion are
            // mapped, with no unadvise request, send-field override or update strategy.
            // GetFieldInformationAsync reaches this overload through the Async property of the
            // static GetFieldInformation definition, so one definition serves both the blocking
            // and the asynchronous form of that request.
            return new AsyncQuery<T>(connection,
                                     def.Service,
                                     def.Request,
                queryVersion: def.QueryVersion);
        }

        // known blocking requests
        public static StaticQuery<KnownFields> GetQuotes(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetQuotes);
        /// <summary>
        /// GetQuotes above and every line through EnumRequestConditions follow one pattern: a fixed
        /// KnownRequests definition goes through RequestBlocking with KnownFields as the row type.
        /// None of them takes anything but the connection, so the wrapper only chooses the
        /// definition. That definition's DontSendFields flag still decides the send-fields
        /// override.
        /// </summary>
        public static StaticQuery<KnownFields> GetNews(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetNews);
        public static StaticQuery<KnownFields> GetChain(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetChain);
        public static StaticQuery<KnownFields> GetOptionAnalytics(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetOptionAnalytics);
        public static StaticQuery<KnownFields> GetOptionAnalyticsSingle(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetOptionAnalyticsSingle);
        public static StaticQuery<KnownFields> GetFieldInformation(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetFieldInformation);
        public static StaticQuery<KnownFields> GetDaily(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetDaily);
        public static StaticQuery<KnownFields> MarketScriptQuery(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.MarketScriptQuery);
        public static StaticQuery<KnownFields> GetHistoricalTick(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetHistoricalTick);
        public static StaticQuery<KnownFields> GetIntraday(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetIntraday);
        public static StaticQuery<KnownFields> GetIntradayVolumeAtPrice(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetIntradayVolumeAtPrice);
        public static StaticQuery<KnownFields> GetSeasonal(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetSeasonal);
        public static StaticQuery<KnownFields> GetCurrencyCodes(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetCurrencyCodes);
        public static StaticQuery<KnownFields> GetUnitCodes(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetUnitCodes);
        public static StaticQuery<KnownFields> GetCrossCurrencyGrid(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetCrossCurrencyGrid);
        public static StaticQuery<KnownFields> GetExchangeRateCurrencyList(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetExchangeRateCurrencyList);
        public static StaticQuery<KnownFields> GetExchangeRateSourceCurrencyList(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetExchangeRateSourceCurrencyList);
        public static StaticQuery<KnownFields> GetOptionAnalyticsModels(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetOptionAnalyticsModels);
        public static StaticQuery<KnownFields> GetSymbolUnitConversions(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetSymbolUnitConversions);
        public static StaticQuery<KnownFields> GetCorrections(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetCorrections);
        public static StaticQuery<KnownFields> GetChainSymbols(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetChainSymbols);
        public static StaticQuery<KnownFields> GetForwardCurve(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetForwardCurve);
        public static StaticQuery<KnownFields> GetDailyCurve(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetDailyCurve);
        public static StaticQuery<KnownFields> GetFillMethods(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetFillMethods);
        public static StaticQuery<KnownFields> GetFillFrequencies(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetFillFrequencies);
        public static StaticQuery<KnownFields> GetAverageTypes(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetAverageTypes);
        public static StaticQuery<KnownFields> GetLeadLagPeriodTypes(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetLeadLagPeriodTypes);
        public static StaticQuery<KnownFields> GetContinuousAdjustmentTypes(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetContinuousAdjustmentTypes);
        public static StaticQuery<KnownFields> GetCurveValueTypes(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetCurveValueTypes);
        public static StaticQuery<KnownFields> GetPermissionedNewsSources(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPermissionedNewsSources);
        public static StaticQuery<KnownFields> GetPermissionedRoots(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPermissionedRoots);
        public static StaticQuery<KnownFields> GetNewsDirectory(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetNewsDirectory);
        public static StaticQuery<KnownFields> GetDefaultSymbolTree(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetDefaultSymbolTree);
        public static StaticQuery<KnownFields> GetSymbolTree(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetSymbolTree);
        public static StaticQuery<KnownFields> GetSymbolTreeLeaves(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetSymbolTreeLeaves);
        public static StaticQuery<KnownFields> SearchSymbols(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SearchSymbols);
        public static StaticQuery<KnownFields> ChangePassword(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.ChangePassword);
        public static StaticQuery<KnownFields> GetSymbolMetaData(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetSymbolMetaData);
        public static StaticQuery<KnownFields> GetMvUserProfile(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetMvUserProfile);
        public static StaticQuery<KnownFields> GetUserDefinedSymbols(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetUserDefinedSymbols);
        /// <summary>
        /// Requests whose names save, delete, put or change something go through the same
        /// RequestBlocking path as the getters, and this class treats them no differently.
        /// </summary>
        public static StaticQuery<KnownFields> SaveUserDefinedSymbol(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SaveUserDefinedSymbol);
        public static StaticQuery<KnownFields> GetReferencedByUserSymbols(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetReferencedByUserSymbols);
        public static StaticQuery<KnownFields> DeleteUserDefinedSymbol(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.DeleteUserDefinedSymbol);
        public static StaticQuery<KnownFields> GetUserSymbolPrefix(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetUserSymbolPrefix);
        public static StaticQuery<KnownFields> ValidateUserDefinedSymbol(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.ValidateUserDefinedSymbol);
        public static StaticQuery<KnownFields> GetPermissionedItems(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPermissionedItems);
        public static StaticQuery<KnownFields> GetExchangeTimeZone(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetExchangeTimeZone);
        public static StaticQuery<KnownFields> GetUsers(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetUsers);
        public static StaticQuery<KnownFields> GetActiveUsers(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetActiveUsers);
        public static StaticQuery<KnownFields> GetUserGroup(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetUserGroup);
        public static StaticQuery<KnownFields> GetPage(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPage);
        public static StaticQuery<KnownFields> SavePriceAlert(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SavePriceAlert);
        public static StaticQuery<KnownFields> DeletePriceAlert(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.DeletePriceAlert);
        public static StaticQuery<KnownFields> GetPriceAlerts(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPriceAlerts);
        public static StaticQuery<KnownFields> GetNewsAlerts(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetNewsAlerts);
        public static StaticQuery<KnownFields> GetRootsByExchange(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetRootsByExchange);
        public static StaticQuery<KnownFields> GetEntityStatistics(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetEntityStatistics);
        public static StaticQuery<KnownFields> PutPrice(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.PutPrice);
        public static StaticQuery<KnownFields> PutNews(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.PutNews);
        public static StaticQuery<KnownFields> GetWorkspace(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetWorkspace);
        public static StaticQuery<KnownFields> SaveUserGroup(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SaveUserGroup);
        public static StaticQuery<KnownFields> SaveUserInfo(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SaveUserInfo);
        public static StaticQuery<KnownFields> GetUserInfo(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetUserInfo);
        public static StaticQuery<KnownFields> ChangeUserPassword(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.ChangeUserPassword);
        public static StaticQuery<KnownFields> KillUser(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.KillUser);
        public static StaticQuery<KnownFields> ExpireUserPassword(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.ExpireUserPassword);
        public static StaticQuery<KnownFields> SaveUserPage(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SaveUserPage);
        public static StaticQuery<KnownFields> DeleteUserPage(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.DeleteUserPage);
        public static StaticQuery<KnownFields> SaveWorkSpace(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SaveWorkSpace);
        public static StaticQuery<KnownFields> GetCustomerList(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetCustomerList);
        public static StaticQuery<KnownFields> GetPasswordRules(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPasswordRules);
        public static StaticQuery<KnownFields> GetPwdLoginTries(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPwdLoginTries);
        public static StaticQuery<KnownFields> SetPwdLoginTries(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SetPwdLoginTries);
        public static StaticQuery<KnownFields> SetPasswordRules(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SetPasswordRules);
        public static StaticQuery<KnownFields> EnablePasswordAging(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.EnablePasswordAging);
        public static StaticQuery<KnownFields> DisablePasswordAging(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.DisablePasswordAging);
        public static StaticQuery<KnownFields> SendAccessToken(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SendAccessToken);
        public static StaticQuery<KnownFields> SendSystemMessage(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SendSystemMessage);
        /// <summary>
        /// Chat room requests here, including creating rooms, membership and messaging, are built
        /// as one-off static queries. Joining a room and watching participants or invitations are
        /// live subscriptions further down.
        /// </summary>
        public static StaticQuery<KnownFields> GetChatRooms(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetChatRooms);
        public static StaticQuery<KnownFields> AssignUserToChatRoom(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.AssignUserToChatRoom);
        public static StaticQuery<KnownFields> RemoveUserFromChatRoom(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.RemoveUserFromChatRoom);
        public static StaticQuery<KnownFields> GetPermanentChatRooms(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetPermanentChatRooms);
        public static StaticQuery<KnownFields> DeleteChatRoom(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.DeleteChatRoom);
        public static StaticQuery<KnownFields> CreateChatRoom(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.CreateChatRoom);
        public static StaticQuery<KnownFields> CreatePrivateChatRoom(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.CreatePrivateChatRoom);
        public static StaticQuery<KnownFields> DoesChatRoomExist(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.DoesChatRoomExist);
        public static StaticQuery<KnownFields> GetChatMembers(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetChatMembers);
        public static StaticQuery<KnownFields> Invite(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.Invite);
        public static StaticQuery<KnownFields> SendChatMessage(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.SendChatMessage);
        public static StaticQuery<KnownFields> GetChatMessages(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetChatMessages);
        public static StaticQuery<KnownFields> UpdateUserChatInfo(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.UpdateUserChatInfo);
        public static StaticQuery<KnownFields> GetCalendarDays(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.GetCalendarDays);
        /// <summary>
        /// The Enum* wrappers are the last blocking wrappers and are built the same way. Adding a
        /// new named blocking request means adding its definition to KnownRequests and one more
        /// line of this form.
        /// </summary>
        public static StaticQuery<KnownFields> EnumServices(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.EnumServices);
        public static StaticQuery<KnownFields> EnumRequests(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.EnumRequests);
        public static StaticQuery<KnownFields> EnumRequestFields(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.EnumRequestFields);
        public static StaticQuery<KnownFields> EnumRequestConditions(this IAsyncServerConnection connection) => connection.RequestBlocking<KnownFields>(KnownRequests.EnumRequestConditions);

        // known advises
        public static LiveQuery<KnownFields> AdviseQuote(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseQuote);
        /// <summary>
        /// The advise wrappers depend on which RequestAsync overload is chosen. Each declared
        /// return type shows which overload the KnownRequests entry's type picks, so AdviseQuote
        /// gets a LiveQuery while AdviseOptionAnalytics gets a LiveCollectionQuery. Changing an
        /// entry's definition type would select a different overload and no longer match the
        /// declared return type, which fails at compile time.
        /// </summary>
        public static LiveCollectionQuery<KnownFields> AdviseOptionAnalytics(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseOptionAnalytics);
        /// <summary>
        /// The Single variant pairs with AdviseOptionAnalytics but resolves to the LiveQuery
        /// overload instead of the collection one.
        /// </summary>
        public static LiveQuery<KnownFields> AdviseOptionAnalyticsSingle(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseOptionAnalyticsSingle);
        public static LiveCollectionQuery<KnownFields> AdviseNews(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseNews);
        public static LiveQuery<KnownFields> MarketScriptSubscription(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.MarketScriptSubscription);
        public static LiveCollectionQuery<KnownFields> MarketScriptCollectionSubscription(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.MarketScriptCollectionSubscription);
        public static LiveCollectionQuery<KnownFields> AdviseForwardCurve(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseForwardCurve);
        public static LiveCollectionQuery<KnownFields> AdviseDaily(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseDaily);
        public static LiveCollectionQuery<KnownFields> AdviseChain(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseChain);
        public static LiveCollectionQuery<KnownFields> AdviseHistoricalTick(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseHistoricalTick);
        public static LiveCollectionQuery<KnownFields> AdviseIntraday(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseIntraday);
        public static LiveCollectionQuery<KnownFields> AdviseIntradayVolumeAtPrice(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseIntradayVolumeAtPrice);
        /// <summary>
        /// Because this wrapper resolves to the LiveQueryDefinition overload, its definition's
        /// DontSendFields flag reaches the constructor directly, unlike the collection wrappers
        /// that follow.
        /// </summary>
        public static LiveQuery<KnownFields> AdvisePerformanceSummaryUpdates(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdvisePerformanceSummaryUpdates);

        /// <summary>
        /// These three collection subscriptions set the send-fields override after construction,
        /// because the LiveCollectionQuery builder has no parameter for it. OverrideSendFields
        /// returns a LiveCollectionQuery&lt;KnownFields&gt;, so the chained call can be the return
        /// value. The empty string matches what RequestBlocking passes when DontSendFields is true.
        /// </summary>
        public static LiveCollectionQuery<KnownFields> AdviseParticipants(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseParticipants).OverrideSendFields("");
        /// <summary>
        /// This is the same post-construction override as AdviseParticipants. Without the chained
        /// call, the query would keep whatever send fields its constructor set up.
        /// </summary>
        public static LiveCollectionQuery<KnownFields> AdviseInvitations(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.AdviseInvitations).OverrideSendFields("");
        /// <summary>
        /// JoinChatRoom is named like an action but is built as a live collection subscription,
        /// with the same empty send-fields override.
        /// </summary>
        public static LiveCollectionQuery<KnownFields> JoinChatRoom(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.JoinChatRoom).OverrideSendFields("");

        // known async queries
        public static AsyncQuery<KnownFields> GetFieldInformationAsync(this IAsyncServerConnection connection) => connection.RequestAsync<KnownFields>(KnownRequests.GetFieldInformation.Async);

        // tables
        public static TableQueryResult GetTable<T>(this IAsyncServerConnection connection, Expression<Func<KnownFields, bool>> predicate, bool expandMetadataFieldsToColumns = false)
            => new GetTableQueryResult<KnownFields>(connection, KnownRequests.GetTable, predicate, expandMetadataFieldsToColumns);
        /// <summary>
        /// AdviseTable mirrors GetTable above and differs only in the definition and the result
        /// class. Both return TableQueryResult, so callers can handle a one-off table and a live
        /// one through the same base type. The predicate is an expression tree over KnownFields
        /// rather than a compiled delegate, so the result object receives its structure as data,
        /// and expandMetadataFieldsToColumns defaults to false.
        /// </summary>
        public static TableQueryResult AdviseTable(this IAsyncServerConnection connection, Expression<Func<KnownFields, bool>> predicate, bool expandMetadataToColumns = false)
            => new AdviseTableQueryResult<KnownFields>(connection, KnownRequests.AdviseTable, predicate, expandMetadataToColumns);
        /// <summary>
        /// The batch variant returns TableBatchQueryResult instead of TableQueryResult and uses the
        /// GetTableBatch definition. The predicate and metadata flag are passed the same way as in
        /// the other two table helpers.
        /// </summary>
        public static TableBatchQueryResult GetTableBatch<T>(this IAsyncServerConnection connection, Expression<Func<KnownFields, bool>> predicate, bool expandMetadataFieldsToColumns = false)
            => new GetTableBatchQueryResult<KnownFields>(connection, KnownRequests.GetTableBatch, predicate, expandMetadataFieldsToColumns);
    }
}
