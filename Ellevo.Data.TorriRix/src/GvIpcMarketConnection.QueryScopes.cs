/*
 * Private nested classes hold the state that this connection's query lambdas and callbacks read:
 * the owning connection plus the symbol, month, date range or options a query needs. Some of them
 * also build the work. The month scope filters the quote stream for one root-plus-month symbol and
 * maps each quote to symbol info. The daily-bars scope turns a finished bar download into a task
 * result. The curve scope chooses which forward or combined curve time series to build. The unit
 * scope filters the unit-conversion rows for one symbol. Two enums classify search text and search
 * mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data.TorriRix.Extensions;

namespace Ellevo.Data.TorriRix
{
    public partial class GvIpcMarketConnection :
        MarketConnection,
        WrappableMarketConnection,
        TimeSeriesFacet,
        SymbolTreeFacet,
        SymbolSearchFacet,
        CredentialsFacet,
        CredentialsProviderFacet,
        ChangePasswordFacet,
        AuthTokenProviderFacet,
        IdentityProviderFacet,
        SymbolTreeServiceFacet,
        UnitFacet,
        OptionChainModelFacet,
        ProductIdFacet,
        UserDefinedSymbolsFacet,
        LiveExchangeRateSourceListFacet,
        CurveFacet,
        ServerConnectionFacet,
        StatusFacet,
        QuoteFacet,
        DynamicQuoteFacet,
        NewsFacet,
        PriceFormatFacet,
        OptionAnalyticsFacet,
        OptionChainAnalyticsFacet,
        SymbolChainFacet,
        RootSymbolsFacet,
        AlertsFacet,
        AvalancheListener,
        TimeZonesFacet,
        PermissionedComponentsFacet,
        ExchangesFacet,
        DataProvidersFacet,
        BroadcastMessageFacet,
        IBroadcastMessageListener,
        AsyncServerConnectionListener,
        QuoteChainFacet,
        VolumeAtPriceFacet,
        DataHubSymbolsFacet,
        ICredentialsExpirationListener,
        IServerUnreachabilityListener,
        LocalSymbolsFacet,
        UploadPriceFacet,
        ChatFacet,
        HolidaysFacet,
        FieldSetFacet,
        HistoryPreviewFacet,
        LiveTableFacet,
        SymbolPropertiesFacet,
        CalendarsFacet,
        DataHubChainFacet,
        DataHubMetadataFacet,
        Data.CurveBuilderLink.CurveBuilderFavoritesFacet,
        ExchangesAndDataProvidersFacet,
        ConnectionInfoFacet,
        NativeFrequencyFacet
    {
        // Pairs the owning connection, whose quote source is queried, with the month suffix
        // appended to a resolved root symbol.
        private sealed class RootMonthSymbolScope
        {
            public GvIpcMarketConnection owner;
            public string month;

            /// <summary>
            /// The filter matches a quote only when its PriceSymbol equals the root symbol joined
            /// directly to the month, so root "AB" with month "C1" matches only "ABC1". FidGroup
            /// comes from the resolved root, not from the quote, so every result carries the root's
            /// group.
            /// </summary>
            internal IAsyncQueryResult<SymbolInfoData> QuerySymbolInfo(RootSymbolTreeLeafImpl resolvedRoot)
            {
                // The lambdas below read resolvedRoot through this object when the query runs, and
                // reach the month and connection through this scope.
                ResolvedRootScope rootScope = new ResolvedRootScope();
                rootScope.parent = this;
                rootScope.resolvedRoot = resolvedRoot;
                return owner._connection.GetQuotes()
                    .Async
                    .Where(x => x.PriceSymbol == rootScope.resolvedRoot.Symbol + month)
                    .Select(x => new SymbolInfoData
                    {
                        Symbol = x.PriceSymbol,
                        ExchangeCode = x.ExchangeCode,
                        AltExchanges = x.AlternateExchanges,
                        Description = x.SymbolDescription,
                        SecurityType = x.SecurityType,
                        ExpirationDate = x.ExpirationDate,
                        StrikePrice = x.Strike,
                        OptionRoot = x.OptionRoot,
                        ExchangeCurrency = x.ExchangeCurrency,
                        LotUnit = x.LotUnit,
                        ConversionFactor = x.ConvFactor,
                        Underlier = x.Underlier,
                        FidGroup = rootScope.resolvedRoot.FidGroup,
                        NodeAttributes = NodeAttributeProviders.SymbolAttributes
                    });
            }
        }

        // Links a resolved root to the month scope it was resolved under, so one object gives
        // access to both.
        private sealed class ResolvedRootScope
        {
            public RootSymbolTreeLeafImpl resolvedRoot;
            public RootMonthSymbolScope parent;
        }

        // Keeps the search text, the root folder it is limited to and the Avalanche request
        // together as one unit.
        private sealed class SymbolSearchScope
        {
            public string searchString;
            public string searchRootFolder;
            public AvalancheRequest<AvalancheKnownFields> request;
        }

        // Pairs a symbol name with the connection that will look it up.
        private sealed class SymbolNameScope
        {
            public GvIpcMarketConnection owner;
            public string symbolName;
        }

        // Connects the completion callback of a daily-bar download to a task that awaits the
        // downloaded list; startDate, stopDate and udf travel with it.
        private sealed class DailyBarsScope
        {
            public Date startDate;
            public Date stopDate;
            public string udf;
            public AsyncQueryResult<DailyBar> response;
            public TaskCompletionSource<List<DailyBar>> source;

            /// <summary>
            /// The argument is ignored and the stored response is read instead. Bars are copied
            /// with ToList before the using block disposes the response, and the response is
            /// disposed on both the success and the failure path. TaskCompletionSource throws if it
            /// is completed twice, so this must run once per scope.
            /// </summary>
            internal void OnResponseCompleted(IAsyncQueryResult<DailyBar> _)
            {
                using (response)
                {
                    if (response.DownloadStatus == DownloadStatus.Success)
                    {
                        source.SetResult(response.ToList());
                    }
                    else
                    {
                        // When no error description is set, the task fails with the text "Internal
                        // error."
                        source.SetException(new Exception(response.ErrorDescription?.ToString() ?? "Internal error."));
                    }
                }
            }
        }

        private sealed class SymbolNameLookupScope
        {
            public GvIpcMarketConnection owner;
            public string symbolName;
        }

        // Holds the curve request whose kind of time series is decided in CreateTimeSeries.
        private sealed class CurveTimeSeriesScope
        {
            public CurveOptions options;
            public GvIpcMarketConnection owner;
            public SymbolEntity symbol;

            /// <summary>
            /// Without offsets, the checks run in order: dynamic live curve, then a multi-symbol
            /// forward curve, then a dynamic forward curve, which gets 300000 as passed. Any offset
            /// leads to a combined curve. The dynamic variants are built from key.Symbol and
            /// key.Options, while their field set comes from the scope's own symbol.
            /// </summary>
            internal CountedTimeSeries CreateTimeSeries(
                (SymbolEntity Symbol, CurveOptions Options) key,
                Action callOnDispose,
                ReleasingCallback callOnReleasing)
            {
                // A null Offsets counts as empty.
                if (options.Offsets?.IsEmpty ?? true)
                {
                    // This check runs first, so a symbol that passes it never reaches the
                    // MultiSymbolEntity branch.
                    if (IsDynamicResolveRequired())
                    {
                        FieldSet fieldSet = owner.GetFieldSet(SymbolFieldSetKey.From(symbol));
                        return new DynamicLiveForwardCurveTimeSeries(owner._connection, key.Symbol, key.Options, fieldSet, callOnDispose, callOnReleasing);
                    }

                    if (symbol is MultiSymbolEntity)
                    {
                        return new ForwardCurveTimeSeries(owner._connection, symbol, options, callOnDispose, callOnReleasing);
                    }

                    FieldSet forwardCurveFieldSet = owner.GetFieldSet(SymbolFieldSetKey.From(symbol));
                    return new DynamicForwardCurveTimeSeries(owner._connection, key.Symbol, key.Options, forwardCurveFieldSet, 300000, callOnDispose, callOnReleasing);
                }

                return new CombinedCurveTimeSeries(owner, key.Symbol, key.Options, callOnDispose, callOnReleasing);
            }

            /// <summary>
            /// True only when no fixed date is set and the expression is a DataVeldelia root. For
            /// chain underliers the underlier type must also be Root. Any other entity type gives
            /// false.
            /// </summary>
            internal bool IsDynamicResolveRequired()
            {
                // A set Date always turns dynamic resolution off, whatever the symbol is.
                if (options.Date != null)
                {
                    return false;
                }

                if (symbol is ChainUnderlierEntity chainUnderlier)
                {
                    return chainUnderlier.UnderlierType == ChainUnderlierType.Root
                        && ForwardCurveHelpers.IsDataVeldeliaRoot(chainUnderlier.Expression);
                }

                if (symbol is SingleSymbolEntity singleSymbol)
                {
                    return ForwardCurveHelpers.IsDataVeldeliaRoot(singleSymbol.Expression);
                }

                return false;
            }
        }

        // Pairs a connection with the one price symbol whose unit conversions are wanted.
        private sealed class UnitConversionScope
        {
            public GvIpcMarketConnection owner;
            public string symbol;

            /// <summary>
            /// Keeps only rows whose PriceSymbol exactly equals symbol and turns each row into a
            /// Unit of its units, description and conversion factor.
            /// </summary>
            internal IAsyncQueryResult<Unit> QueryUnits()
            {
                return owner._connection.GetSymbolUnitConversions()
                    .Async
                    .Where(r => r.PriceSymbol == symbol)
                    .Select(r => new Unit(r.Units, r.Description, r.ConvFactor));
            }
        }

        private sealed class UnderlierScope
        {
            public GvIpcMarketConnection owner;
            public string underlier;
        }

        // None is not the first member, so the default value of this enum is UserDefinedFormula,
        // not None.
        private enum SearchTextType
        {
            UserDefinedFormula,
            InlineFormula,
            RootPlusMonth,
            None,
            DataHub,
        }

        // Smart is first, so an unset value of this enum means Smart.
        private enum SymbolSearchType
        {
            Smart,
            Exact,
        }

        private sealed class SymbolScope
        {
            public GvIpcMarketConnection owner;
            public string symbol;
        }
    }
}
