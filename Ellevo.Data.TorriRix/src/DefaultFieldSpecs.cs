/*
 * Holds one shared FieldSpec instance per known field that DefaultFieldSet lists or exposes. Each
 * spec is built once by MakeKnownFieldSpec inside a static property initializer. That method
 * resolves the field key from a known-field name through KnownFieldsMap, strips its prefix and
 * caches the strings. Initializers run in textual order when the class is first used. A failed
 * lookup throws inside the type initializer, which leaves both this class and
 * DefaultFieldSet.SetFields, which reads from it, throwing TypeInitializationException on later
 * access. Display names, the subscription group and flag unions come from DefaultFieldSet's
 * constants.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Strings;
using Ellevo.Data;
using System;

namespace Ellevo.Data.TorriRix
{
    using static DefaultFieldSet;

    /// <summary>
    /// Each property is an auto-property with an initializer, so every read returns the same
    /// instance. DefaultFieldSet places these exact instances into SetFields.
    /// </summary>
    internal static class DefaultFieldSpecs
    {
        /// <summary>
        /// Works like DefaultFieldSet.MakeSpec, except that the key is not passed in but looked up
        /// from knownFieldName. It also forwards isSimulated, which no property here sets, so every
        /// spec gets false.
        /// </summary>
        private static FieldSpec MakeKnownFieldSpec(
            string knownFieldName,
            string name,
            string description,
            FieldValueType valueType,
            FieldAggregationMethod aggregationMethod = FieldAggregationMethod.None,
            FieldQueryTypeSupport queryTypes = FieldQueryTypeSupport.Quote,
            FieldPrimaryStatus primaryStatus = FieldPrimaryStatus.None,
            FieldRole fieldRole = FieldRole.None,
            string? subscriptionGroup = null,
            string? roleGroup = null,
            string? weightFieldKey = null,
            bool isSimulated = false)
        {
            var fieldName = KnownFieldsMap.GetFieldName(knownFieldName);
            // A null or empty lookup result means the name has no KnownFields entry. The
            // ArgumentException then names the input that failed, so a misspelled name fails at
            // class initialization.
            if (string.IsNullOrEmpty(fieldName))
            {
                throw new ArgumentException($"Failed to find matching {nameof(KnownFields)} entry: {knownFieldName}", nameof(knownFieldName));
            }

            // The prefix is removed before caching, so the stored key is the stripped form. If
            // stripping leaves an empty string, there is no usable key and
            // InvalidOperationException is thrown.
            fieldName = AsyncQueryHelpers.StripGvPrefix(fieldName);

            if (string.IsNullOrEmpty(fieldName))
            {
                throw new InvalidOperationException($"Invalid FID for {nameof(KnownFields)} entry: {knownFieldName}");
            }

            // Caches key, name, subscription group, role group and weight key as MakeSpec does,
            // while description is passed uncached.
            using var access = QuadeRex.Strings.SharedStringCache.Instance.BeginAccess();
            return new FieldSpec(
                access.Get(fieldName ?? throw new ArgumentNullException("key")),
                access.Get(name ?? throw new ArgumentNullException(nameof(name))),
                description ?? throw new ArgumentNullException(nameof(description)),
                valueType,
                access.Get(subscriptionGroup),
                aggregationMethod,
                fieldRole,
                access.Get(roleGroup),
                access.Get(weightFieldKey),
                queryTypes, primaryStatus,
                isSimulated);
        }

        /// <summary>
        /// Uses Quote_Curve, like DisplayDate: it is available to quote and forward-curve queries
        /// but not to daily or tick ones.
        /// </summary>
        public static FieldSpec PriceSymbol { get; } = MakeKnownFieldSpec("PriceSymbol", KnownFieldNames.Symbol, "Security or Instrument symbol", FieldValueType.String, FieldAggregationMethod.None, Supported.Quote_Curve);

        public static FieldSpec Description { get; } = MakeKnownFieldSpec("Description", KnownFieldNames.Description, "Symbol description", FieldValueType.String);

        public static FieldSpec SecurityType { get; } = MakeKnownFieldSpec("SecurityType", KnownFieldNames.SecurityType, "Security or Instrument type", FieldValueType.String);

        /// <summary>
        /// The lookup key "ExchangeTimeZone" differs from the property and display name. Renaming
        /// the property therefore does not change the resolved key.
        /// </summary>
        public static FieldSpec PublisherTimeZone { get; } = MakeKnownFieldSpec("ExchangeTimeZone", KnownFieldNames.PublisherTimeZone, "Data publisher's time zone", FieldValueType.String);

        public static FieldSpec ExpirationDate { get; } = MakeKnownFieldSpec("ExpirationDate", KnownFieldNames.ExpirationDate, "The date on which the future or option expires", FieldValueType.DateOnly);

        public static FieldSpec Underlier { get; } = MakeKnownFieldSpec("Underlier", KnownFieldNames.Underlier, "Underlier symbol", FieldValueType.String);

        public static FieldSpec ResolvedContract { get; } = MakeKnownFieldSpec("ResolvedContract", KnownFieldNames.ResolvedContract, "Resolved contract", FieldValueType.String);

        /// <summary>
        /// Last is the only spec with QueryTick primary status and the only one using
        /// Quote_Tick_Curve.
        /// </summary>
        public static FieldSpec Last { get; } = MakeKnownFieldSpec("Last", KnownFieldNames.Last, "Latest trade price or value", FieldValueType.Decimal, FieldAggregationMethod.None, Supported.Quote_Tick_Curve, FieldPrimaryStatus.QueryTick);

        public static FieldSpec PrevLast { get; } = MakeKnownFieldSpec("PrevLast", KnownFieldNames.PrevLast, "Previous trade price or value (2nd most recent)", FieldValueType.Decimal);

        public static FieldSpec MostRecentValue { get; } = MakeKnownFieldSpec("MostRecentValue", KnownFieldNames.MostRecentValue, "The most recent value (trade/settle/hist. close)", FieldValueType.Decimal);

        public static FieldSpec MostRecentValueDate { get; } = MakeKnownFieldSpec("MostRecentValueDate", KnownFieldNames.MrvDateTimeUtc, "Date and time for most recent value", FieldValueType.Timestamp);

        /// <summary>
        /// Bid, Ask and their two timestamps share the market subscription group with bidsize and
        /// asksize in DefaultFieldSet.
        /// </summary>
        public static FieldSpec Bid { get; } = MakeKnownFieldSpec("Bid", KnownFieldNames.Bid, "Latest bid price", FieldValueType.Decimal, subscriptionGroup: MarketSubscriptionGroup);

        public static FieldSpec BidDateTimeUtc { get; } = MakeKnownFieldSpec("BidDateTimeUtc", KnownFieldNames.BidDateTimeUtc, "Time and date of the last reported bid in GMT", FieldValueType.Timestamp, subscriptionGroup: MarketSubscriptionGroup);

        public static FieldSpec Ask { get; } = MakeKnownFieldSpec("Ask", KnownFieldNames.Ask, "Latest ask price", FieldValueType.Decimal, subscriptionGroup: MarketSubscriptionGroup);

        public static FieldSpec AskDateTimeUtc { get; } = MakeKnownFieldSpec("AskDateTimeUtc", KnownFieldNames.AskDateTimeUtc, "Time and date of the last reported offer in GMT", FieldValueType.Timestamp, subscriptionGroup: MarketSubscriptionGroup);

        /// <summary>
        /// Open, High, Low, MidPoint and Close each pair their role with an aggregation: First,
        /// Max, Min, Avg and Last. All five pass "weight" as the weight field key. Volume
        /// aggregates by Sum and passes no weight key.
        /// </summary>
        public static FieldSpec Open { get; } = MakeKnownFieldSpec("Open", KnownFieldNames.Open, "Opening price in current session", FieldValueType.Decimal, FieldAggregationMethod.First, Supported.Quote_Daily_Intraday_Curve, FieldPrimaryStatus.None, FieldRole.Open, null, null, "weight");

        public static FieldSpec High { get; } = MakeKnownFieldSpec("High", KnownFieldNames.High, "Highest transaction value in current session", FieldValueType.Decimal, FieldAggregationMethod.Max, Supported.Quote_Daily_Intraday_Curve, FieldPrimaryStatus.None, FieldRole.High, null, null, "weight");

        public static FieldSpec Low { get; } = MakeKnownFieldSpec("Low", KnownFieldNames.Low, "Lowest transaction value in current session", FieldValueType.Decimal, FieldAggregationMethod.Min, Supported.Quote_Daily_Intraday_Curve, FieldPrimaryStatus.None, FieldRole.Low, null, null, "weight");

        public static FieldSpec MidPoint { get; } = MakeKnownFieldSpec("MidPoint", KnownFieldNames.MidPoint, "Midpoint between high and low", FieldValueType.Decimal, FieldAggregationMethod.Avg, Supported.Quote_Daily_Intraday_Curve, FieldPrimaryStatus.None, FieldRole.MidPoint, null, null, "weight");

        /// <summary>
        /// Close is the only spec given PrimaryFor.Daily_Intraday_Curve.
        /// </summary>
        public static FieldSpec Close { get; } = MakeKnownFieldSpec("Close", KnownFieldNames.Close, "Settlement price (the official closing price of a commodity)", FieldValueType.Decimal, FieldAggregationMethod.Last, Supported.Quote_Daily_Intraday_Curve, DefaultFieldSet.PrimaryFor.Daily_Intraday_Curve, FieldRole.Close, null, null, "weight");

        public static FieldSpec Volume { get; } = MakeKnownFieldSpec("Volume", KnownFieldNames.Volume, "Today's total trading volume for a particular instrument", FieldValueType.Int64, FieldAggregationMethod.Sum, Supported.Quote_Daily_Intraday_Curve, FieldPrimaryStatus.None, FieldRole.Volume);

        /// <summary>
        /// Unlike Volume, this uses FieldValueType.Integer, aggregates by Avg and uses
        /// Quote_Daily_Curve, which has no intraday flag.
        /// </summary>
        public static FieldSpec OpenInterest { get; } = MakeKnownFieldSpec("OpenInterest", KnownFieldNames.OpenInterest, "Open interest", FieldValueType.Integer, FieldAggregationMethod.Avg, Supported.Quote_Daily_Curve, FieldPrimaryStatus.None, FieldRole.OpenInterest);

        /// <summary>
        /// Weight is Daily-only, lacking the Quote flag that every other spec here includes, and it
        /// has no aggregation of its own.
        /// </summary>
        public static FieldSpec Weight { get; } = MakeKnownFieldSpec("Weight", KnownFieldNames.Weight, "Weight value used for weighted aggregation of daily historical data", FieldValueType.Float64, FieldAggregationMethod.None, FieldQueryTypeSupport.Daily);

        /// <summary>
        /// DisplayDate and TradeDateTimeUtc are the two specs with FieldRole.DailyRepeatId, and
        /// DefaultFieldSet exposes both publicly.
        /// </summary>
        public static FieldSpec DisplayDate { get; } = MakeKnownFieldSpec("DisplayDate", KnownFieldNames.DisplayDate, "Display date for a contract", FieldValueType.Timestamp, FieldAggregationMethod.None, Supported.Quote_Curve, FieldPrimaryStatus.None, FieldRole.DailyRepeatId);

        public static FieldSpec TradeDateTimeUtc { get; } = MakeKnownFieldSpec("TradeDateTimeUtc", KnownFieldNames.TradeDateTimeUtc, "Time and date of the last reported trade in GMT", FieldValueType.Timestamp, FieldAggregationMethod.None, Supported.Quote_Daily_Intraday_Tick, FieldPrimaryStatus.None, FieldRole.DailyRepeatId);

        public static FieldSpec BlockTradeDateTimeUtc { get; } = MakeKnownFieldSpec("BlockTradeDateTimeUtc", KnownFieldNames.BlockTradeDateTimeUtc, "Time and date of the last reported block trade in GMT", FieldValueType.Timestamp);

        public static FieldSpec NetChange { get; } = MakeKnownFieldSpec("NetChange", KnownFieldNames.NetChange, "Net change from previous close", FieldValueType.Decimal);

        public static FieldSpec PercentChange { get; } = MakeKnownFieldSpec("PercentChange", KnownFieldNames.PercentChange, "Percentage changed", FieldValueType.Float64);

        /// <summary>
        /// The four trading and session start and stop specs use UnixTime, while the other
        /// date-time specs here use Timestamp.
        /// </summary>
        public static FieldSpec TradeStartTimeUtc { get; } = MakeKnownFieldSpec("TradeStartTimeUtc", KnownFieldNames.TradeStartTimeUtc, "The time trading started for the current session in GMT", FieldValueType.UnixTime);

        public static FieldSpec TradeStopTimeUtc { get; } = MakeKnownFieldSpec("TradeStopTimeUtc", KnownFieldNames.TradeStopTimeUtc, "The time trading stopped for the current session in GMT", FieldValueType.UnixTime);

        public static FieldSpec SessionStartTimeUtc { get; } = MakeKnownFieldSpec("SessionStartTimeUtc", KnownFieldNames.SessionStartTimeUtc, "The start time of session 2 (day session) in GMT", FieldValueType.UnixTime);

        public static FieldSpec SessionStopTimeUtc { get; } = MakeKnownFieldSpec("SessionStopTimeUtc", KnownFieldNames.SessionStopTimeUtc, "Time of end of first session in GMT", FieldValueType.UnixTime);

        /// <summary>
        /// Settle update times are plain Quote fields with no role or aggregation, unlike Close.
        /// </summary>
        public static FieldSpec SettleUpdateTime { get; } = MakeKnownFieldSpec("SettleUpdateTime", KnownFieldNames.SettleUpdateTime, "Time and date that the original settle for day came in", FieldValueType.Timestamp);

        public static FieldSpec PrevSettleUpdateTime { get; } = MakeKnownFieldSpec("PrevSettleUpdateTime", KnownFieldNames.PrevSettleUpdateTime, "Time and date that previous settle for day came in", FieldValueType.Timestamp);
    }
}
