/*
 * Defines the built-in field catalogue: a fixed, ordered array of FieldSpec entries and a FieldSet
 * wrapper over it that reports itself as already synchronized. Entries come either from the shared
 * instances in DefaultFieldSpecs or from MakeSpec, which runs their strings through the shared
 * string cache. Static field initializers run in textual order, so SetFields is filled before Set
 * wraps it. Nested constant classes supply canonical display names, query-type flag unions and a
 * primary-status union. DefaultFieldSpecs reads these constants, and because const values are
 * compiled into each use, reading them does not run this class's static initializer.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    public static class DefaultFieldSet
    {
        /// <summary>
        /// Subscription group given to bid, ask, their sizes and their timestamps, here and in
        /// DefaultFieldSpecs. Because it is a const, DefaultFieldSpecs can use it without starting
        /// this class's initialization.
        /// </summary>
        internal const string MarketSubscriptionGroup = "market";

        /// <summary>
        /// Public route to an internal DefaultFieldSpecs instance. That auto-property returns one
        /// stored object, so this is the same reference placed in SetFields, and comparing by
        /// reference against it works.
        /// </summary>
        public static FieldSpec TradeDateTimeUtcFieldSpec => DefaultFieldSpecs.TradeDateTimeUtc;

        /// <summary>
        /// Same pattern as above: it is the very DisplayDate instance listed in SetFields.
        /// </summary>
        public static FieldSpec DisplayDateSpec => DefaultFieldSpecs.DisplayDate;

        /// <summary>
        /// Builds a FieldSpec for entries that have no shared DefaultFieldSpecs instance. Key,
        /// name, subscription group, role group and weight key pass through the cache so equal
        /// strings share one instance, while description is passed as given. A null key, name or
        /// description throws ArgumentNullException in argument order, so a null key is reported
        /// even if name is also null. With the defaults the result is a Quote-only field with no
        /// aggregation, role or primary status.
        /// </summary>
        private static FieldSpec MakeSpec(
            string key,
            string name,
               string description,
            FieldValueType valueType,
            FieldAggregationMethod aggregationMethod = FieldAggregationMethod.None,
            FieldQueryTypeSupport queryTypes = FieldQueryTypeSupport.Quote,
            FieldPrimaryStatus primaryStatus = FieldPrimaryStatus.None,
            FieldRole fieldRole = FieldRole.None,
            string? subscriptionGroup = null,
            string? roleGroup = null,
            string? weightFieldKey = null)
        {
            // `using var` keeps the cache access open until the method returns, so every Get call
            // below runs inside one access scope.
            using var access = QuadeRex.Strings.SharedStringCache.Instance.BeginAccess();
            return new FieldSpec(
                access.Get(key ?? throw new ArgumentNullException(nameof(key))),
                access.Get(name ?? throw new ArgumentNullException(nameof(name))),
                description ?? throw new ArgumentNullException(nameof(description)),
                valueType,
                access.Get(subscriptionGroup),
                aggregationMethod,
                fieldRole,
                access.Get(roleGroup),
                access.Get(weightFieldKey),
                queryTypes, primaryStatus);
        }

        /// <summary>
        /// Ordered list of every field in the default set, and this order is the order Fields
        /// exposes. The MakeSpec entries repeat their display names as literals equal to
        /// KnownFieldNames values, so renaming one means updating the other too. Only tradevolume
        /// overrides the Quote-only query default, and only bidsize and asksize set a subscription
        /// group. Referencing DefaultFieldSpecs here runs its initializers, so a failed known-field
        /// lookup there also makes this initializer throw.
        /// </summary>
        public static readonly ReadOnlyArray<FieldSpec> SetFields = new FieldSpec[]
        {
                DefaultFieldSpecs.PriceSymbol,
                DefaultFieldSpecs.ResolvedContract,
                DefaultFieldSpecs.Description,
                DefaultFieldSpecs.SecurityType,
                MakeSpec("optionroot", "Option Root", "Option root for all expiration months", FieldValueType.String)!,
                DefaultFieldSpecs.Underlier,
                MakeSpec("currency","Currency","Instrument currency", FieldValueType.String)!,
                MakeSpec("units","Units","The smallest price unit at which the issue trades",FieldValueType.String)!,
                MakeSpec("lotunits", "Lot Unit", "The lot unit", FieldValueType.String)!,
                MakeSpec("lotsize","Lot Size","Number of contracts or physicals or equities",FieldValueType.Int32)!,
                MakeSpec("convfactor","Conversion Factor","Unit conversion factor",FieldValueType.Float64)!,
                MakeSpec("strike","Strike","Strike price (the price at which the option is exercisable)",FieldValueType.Decimal)!,
                MakeSpec("putcall","Put/Call","Put, Call or Underlier",FieldValueType.String)!,
                DefaultFieldSpecs.ExpirationDate,
                DefaultFieldSpecs.DisplayDate,
                MakeSpec("displaycontractexpdate","Contract Date","Display Expiration used to label a future or option",FieldValueType.Timestamp)!,
                MakeSpec("category","Category","Name of Contract for a Commodity",FieldValueType.String)!,
                MakeSpec("exchid","Exchange ID","Exchange ID", FieldValueType.String)!,
                MakeSpec("exchangecode","Exchange Code","Exchange code",FieldValueType.String)!,
                MakeSpec("location","Location","Location",FieldValueType.String)!,
                MakeSpec("market","Market","Market",FieldValueType.String)!,
                MakeSpec("region","Region","Region",FieldValueType.String)!,
                MakeSpec("session","Session","Trading session ID",FieldValueType.Int32)!,
                MakeSpec("currentsession","Current Session","Current trading session ID",FieldValueType.Int32)!,
                DefaultFieldSpecs.TradeStartTimeUtc,
                DefaultFieldSpecs.TradeStopTimeUtc,
                DefaultFieldSpecs.SessionStartTimeUtc,
                DefaultFieldSpecs.SessionStopTimeUtc,
                DefaultFieldSpecs.Last,
                DefaultFieldSpecs.PrevLast,
                MakeSpec("prev2","Prev. Price 2","Previous trade price or value (3rd most recent)",FieldValueType.Decimal)!,
                MakeSpec("prev3","Prev. Price 3","Previous trade price or value (4th most recent)",FieldValueType.Decimal)!,
                MakeSpec("prev4","Prev. Price 4","Previous trade price or value (5th most recent)",FieldValueType.Decimal)!,
                MakeSpec("changelast","Change from Prev.","Change from the previous traded price or value",FieldValueType.Decimal)!,
                MakeSpec("blocktradeprice","Block Trade","Latest block trade price",FieldValueType.Decimal)!,
                MakeSpec("tradevolume","Trade Size","Transactional volume of the last trade price",FieldValueType.Int64, FieldAggregationMethod.None, Supported.Quote_Tick)!,
                MakeSpec("tickcount","Tick Count","Number of trades this session for a particular instrument",FieldValueType.Int32)!,
                DefaultFieldSpecs.NetChange,
                DefaultFieldSpecs.PercentChange,
                DefaultFieldSpecs.MostRecentValue,
                DefaultFieldSpecs.Bid,
                MakeSpec("bidsize","Bid Size","The quantity bid at the latest bid price",FieldValueType.Int64, subscriptionGroup: MarketSubscriptionGroup)!,
                DefaultFieldSpecs.Ask,
                MakeSpec("asksize","Ask Size","The quantity offered at the latest ask price",FieldValueType.Int64, subscriptionGroup: MarketSubscriptionGroup)!,
                DefaultFieldSpecs.Open,
                MakeSpec("lastopen","Prev. Open","Opening price for previous session",FieldValueType.Decimal)!,
                DefaultFieldSpecs.High,
                MakeSpec("lasthigh","Prev. High", "Highest price in previous session",FieldValueType.Decimal)!,
                DefaultFieldSpecs.Low,
                MakeSpec("lastlow","Prev. Low","Lowest price in previous session",FieldValueType.Decimal)!,
                DefaultFieldSpecs.MidPoint,
                DefaultFieldSpecs.Close,
                MakeSpec("histclose","Historic Close","Most recent closing or settlement price",FieldValueType.Decimal)!,
                MakeSpec("lastclose","Prev. Close","Closing price for last session",FieldValueType.Decimal)!,
                DefaultFieldSpecs.Volume,
                MakeSpec("lastvolume","Prev. Volume","Volume for previous session",FieldValueType.Int64)!,
                MakeSpec("histvolume","Hist. Volume","The previous session's accumulated volume",FieldValueType.Int64)!,
                DefaultFieldSpecs.OpenInterest,
                DefaultFieldSpecs.Weight,
                MakeSpec("quoteupdatetype", "Quote Update Type", "Quote update type", FieldValueType.Int32)!,
                DefaultFieldSpecs.TradeDateTimeUtc,
                DefaultFieldSpecs.BlockTradeDateTimeUtc,
                DefaultFieldSpecs.BidDateTimeUtc,
                DefaultFieldSpecs.AskDateTimeUtc,
                DefaultFieldSpecs.SettleUpdateTime,
                DefaultFieldSpecs.PrevSettleUpdateTime,
                DefaultFieldSpecs.MostRecentValueDate,
                MakeSpec("closedate","Close Date","The date of the previous session's close",FieldValueType.DateOnly)!,
                MakeSpec("settledate","Settle Date","Settlement date",FieldValueType.DateOnly)!,
                MakeSpec("dailyaggregate", "Aggregate", "Daily aggregate Value", FieldValueType.Decimal)!,
                MakeSpec("offpeakdailyaggregate", "Off-Peak Aggregate", "Daily off-peak aggregate value", FieldValueType.Decimal)!,
                MakeSpec("peakdailyaggregate", "Peak Aggregate", "Daily peak aggregate value", FieldValueType.Decimal)!,
                MakeSpec("curveupdatetime","Last Curve Update Time","Time and date when forward curve data was last updated",FieldValueType.Timestamp)!
        };

        /// <summary>
        /// Must stay below SetFields: static initializers run top to bottom, and placed above it
        /// this line would pass a still-null array to the constructor.
        /// </summary>
        public static readonly FieldSet Set = new DefaultFieldSetImpl(SetFields);

        /// <summary>
        /// Fixed FieldSet over the array above. It never loads, changes or fails, so its status is
        /// constant and its change events discard their handlers.
        /// </summary>
        private sealed class DefaultFieldSetImpl : FieldSet, WithFieldSetId
        {
            /// <summary>
            /// Stores the array as given, with no validation.
            /// </summary>
            public DefaultFieldSetImpl(ReadOnlyArray<FieldSpec> setFields)
            {
                Fields = setFields;
            }

            public ReadOnlyArray<FieldSpec> Fields { get; }

            /// <summary>
            /// Every call returns the shared DefaultFieldSetId instance.
            /// </summary>
            public FieldSetId Id => DefaultFieldSetId.Instance;

            /// <summary>
            /// Always Synced because the fields are complete at construction. ErrorMessage is
            /// therefore always null.
            /// </summary>
            public SynchronizationStatus Status => SynchronizationStatus.Synced;
            public string? ErrorMessage => null;

            /// <summary>
            /// Empty add and remove accessors drop subscribers, so these events never fire and
            /// subscribing keeps no reference to the handler.
            /// </summary>
            public event FieldsLoadedEventHandler? FieldsLoaded { add { } remove { } }
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged { add { } remove { } }

            /// <summary>
            /// Explicit interface implementation, reachable only through IDisposable. It releases
            /// nothing, so the static Set stays usable after any caller disposes it.
            /// </summary>
            void IDisposable.Dispose()
            {
            }
        }

        /// <summary>
        /// Canonical FieldSpec.Name values for fields defined in the default field set
        /// </summary>
        public static class KnownFieldNames
        {
            /// <summary>
            /// Each constant must equal the name argument used for its field in SetFields or
            /// DefaultFieldSpecs. Matching a FieldSpec by name against these constants only works
            /// while the strings stay identical.
            /// </summary>
            public const string Symbol = "Symbol";
            public const string Description = "Description";
            public const string SecurityType = "Security Type";
            public const string PublisherTimeZone = "Publisher Time Zone";
            public const string ResolvedContract = "Resolved Contract";
            public const string OptionRoot = "Option Root";
            public const string Underlier = "Underlier";
            public const string Currency = "Currency";
            public const string Units = "Units";
            public const string LotUnit = "Lot Unit";
            public const string LotSize = "Lot Size";
            public const string ConversionFactor = "Conversion Factor";
            public const string Strike = "Strike";
            public const string PutCall = "Put/Call";
            public const string ExpirationDate = "Expiration Date";
            public const string DisplayDate = "Display Date";
            public const string ContractDate = "Contract Date";
            public const string Category = "Category";
            public const string ExchangeId = "Exchange ID";
            public const string ExchangeCode = "Exchange Code";
            public const string Location = "Location";
            public const string Market = "Market";
            public const string Region = "Region";
            public const string Session = "Session";
            public const string CurrentSession = "Current Session";
            /// <summary>
            /// Display names drop the Utc suffix of the constant names: TradeStartTimeUtc is named
            /// "Trade Start".
            /// </summary>
            public const string TradeStartTimeUtc = "Trade Start";
            public const string TradeStopTimeUtc = "Trade Stop";
            public const string SessionStartTimeUtc = "Session Start";
            /// <summary>
            /// Maps to "Session End" rather than "Session Stop", so the name cannot be derived from
            /// the constant name.
            /// </summary>
            public const string SessionStopTimeUtc = "Session End";
            public const string Last = "Last";
            public const string PrevLast = "Prev. Price";
            public const string PrevLast2 = "Prev. Price 2";
            public const string PrevLast3 = "Prev. Price 3";
            public const string PrevLast4 = "Prev. Price 4";
            public const string ChangeFromLast = "Change from Prev.";
            public const string BlockTrade = "Block Trade";
            public const string TradeSize = "Trade Size";
            public const string TickCount = "Tick Count";
            public const string NetChange = "Net Change";
            public const string PercentChange = "Percent Change";
            public const string MostRecentValue = "Most Recent Value";
            public const string Bid = "Bid";
            public const string BidSize = "Bid Size";
            public const string Ask = "Ask";
            public const string AskSize = "Ask Size";
            public const string Open = "Open";
            public const string PrevOpen = "Prev. Open";
            public const string High = "High";
            public const string PrevHigh = "Prev. High";
            public const string Low = "Low";
            public const string PrevLow = "Prev. Low";
            public const string Close = "Close";
            public const string HistoricClose = "Historic Close";
            public const string PrevClose = "Prev. Close";
            public const string MidPoint = "Mid Point";
            public const string Volume = "Volume";
            public const string PrevVolume = "Prev. Volume";
            public const string HistoricVolume = "Hist. Volume";
            public const string OpenInterest = "Open Interest";
            public const string Weight = "Weight";
            public const string QuoteUpdateType = "Quote Update Type";
            public const string TradeDateTimeUtc = "Trade Date/Time";
            public const string BlockTradeDateTimeUtc = "Block Trade Date/Time";
            public const string BidDateTimeUtc = "Bid Date/Time";
            public const string AskDateTimeUtc = "Ask Date/Time";
            /// <summary>
            /// The constant is MrvDateTimeUtc while the DefaultFieldSpecs property using it is
            /// MostRecentValueDate.
            /// </summary>
            public const string MrvDateTimeUtc = "MRV Date/Time";
            public const string CloseDate = "Close Date";
            public const string SettleDate = "Settle Date";
            public const string SettleUpdateTime = "Settle Update Time";
            public const string PrevSettleUpdateTime = "Prev. Settle Update Time";
            public const string Aggregate = "Aggregate";
            public const string PeakAggregate = "Peak Aggregate";
            public const string OffPeakAggregate = "Off-Peak Aggregate";
            public const string CurveUpdateTime = "Last Curve Update Time";
            public const string CurveEffectiveDate = "Curve Effective Date";
        }

        /// <summary>
        /// Named unions of FieldQueryTypeSupport flags passed as queryTypes. Every union includes
        /// Quote, so fields using them stay available to quote queries. Quote_Daily_Curve ORs three
        /// single flags, while the others pair Quote with one compound member.
        /// </summary>
        internal static class Supported
        {
            public const FieldQueryTypeSupport Quote_Daily = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.Daily;
            public const FieldQueryTypeSupport Quote_Daily_Intraday = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.DailyIntraday;
            public const FieldQueryTypeSupport Quote_Daily_Intraday_Tick = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.DailyIntradayTick;
            /// <summary>
            /// Used by OpenInterest in DefaultFieldSpecs.
            /// </summary>
            public const FieldQueryTypeSupport Quote_Daily_Curve = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.Daily | FieldQueryTypeSupport.ForwardCurve;
            public const FieldQueryTypeSupport Quote_Daily_Intraday_Curve = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.DailyIntradayCurve;
            public const FieldQueryTypeSupport Quote_Curve = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.ForwardCurve;
            /// <summary>
            /// Used by tradevolume, the only MakeSpec entry in SetFields that overrides the
            /// Quote-only default.
            /// </summary>
            public const FieldQueryTypeSupport Quote_Tick = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.DailyTick;
            public const FieldQueryTypeSupport Quote_Tick_Curve = FieldQueryTypeSupport.Quote | FieldQueryTypeSupport.DailyTickCurve;
        }

        internal static class PrimaryFor
        {
            /// <summary>
            /// Given only to Close in DefaultFieldSpecs, setting the QueryDaily, QueryIntraday and
            /// ForwardCurveDaily primary flags together.
            /// </summary>
            public const FieldPrimaryStatus Daily_Intraday_Curve = FieldPrimaryStatus.QueryDaily | FieldPrimaryStatus.QueryIntraday | FieldPrimaryStatus.ForwardCurveDaily;
        }
    }
}
