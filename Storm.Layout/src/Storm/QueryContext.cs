/*
 * Represents which kind of data query is being made. No aggregation type means a plain quote
 * query; otherwise it holds an aggregation type plus, for seasonal queries, a seasonal range.
 * Instances come from the From factories, the implicit conversion from AggregationType, or
 * default, and QueryContexts exposes the standard ones. QueryType and PrimaryStatus translate the
 * context into the field-query enums, and the TryGet methods unpack it, with
 * TryGetEffectiveAggregationType replacing Seasonal by the daily, weekly or monthly type its range
 * implies. Equality and hashing use both stored fields.
 */
using QuadeRex;
using Ellevo.Data;
using System;
using Exception = System.Exception;


namespace Storm
{
    public readonly struct QueryContext : IEquatable<QueryContext>
    {
        public static QueryContext From(AggregationType aggregationType) => new QueryContext(aggregationType);
        public static QueryContext From(SeasonalType seasonalRange) => new QueryContext(AggregationType.Seasonal, seasonalRange);
        /// <summary>
        /// A Seasonal spec with no range gets the default SeasonalType; any other spec is first
        /// reduced by ToEffectiveAggregationType.
        /// </summary>
        public static QueryContext From(Layout.AggregationSpec aggregationSpec)
        {
            if (aggregationSpec.Period == AggregationType.Seasonal)
                return From(aggregationSpec.SeasonalRange.GetValueOrDefault());
            
            return From(Layout.AggregationSpecHelpers.ToEffectiveAggregationType(aggregationSpec));
        }

        /// <summary>
        /// A null aggregation type marks the quote context, which is also what
        /// default(QueryContext) produces; the seasonal range stays at its default unless a
        /// seasonal context is built.
        /// </summary>
        QueryContext(AggregationType? aggregationType, SeasonalType seasonalRange = default)
        {
            _aggregationType = aggregationType;
            _seasonalRange = seasonalRange;
        }
        readonly AggregationType? _aggregationType;
        readonly SeasonalType _seasonalRange;

        public FieldQueryTypeSupport QueryType
        {
            get
            {
                // Weekly, Monthly, Quarterly, Yearly and Seasonal all query daily data, and Block
                // queries tick data; any enum value not listed throws NotSupportedException.
                return _aggregationType switch
                {
                    null => FieldQueryTypeSupport.Quote,
                    AggregationType.Daily => FieldQueryTypeSupport.Daily,
                    AggregationType.Weekly => FieldQueryTypeSupport.Daily,
                    AggregationType.Monthly => FieldQueryTypeSupport.Daily,
                    AggregationType.Curve => FieldQueryTypeSupport.ForwardCurve,
                    AggregationType.Quarterly => FieldQueryTypeSupport.Daily,
                    AggregationType.Yearly => FieldQueryTypeSupport.Daily,
                    AggregationType.Intraday => FieldQueryTypeSupport.Intraday,
                    AggregationType.Tick => FieldQueryTypeSupport.Tick,
                    AggregationType.Seasonal => FieldQueryTypeSupport.Daily,
                    AggregationType.Block => FieldQueryTypeSupport.Tick,
                    var type => throw new NotSupportedException($"Unsupported aggregation type value: {_aggregationType.Value}")
                };
            }
        }

        public FieldPrimaryStatus PrimaryStatus
        {
            get
            {
                // Uses the same grouping as QueryType, except that the quote context maps to
                // Unknown rather than Quote.
                return _aggregationType switch
                {
                    null => FieldPrimaryStatus.Unknown,
                    AggregationType.Daily => FieldPrimaryStatus.Daily,
                    AggregationType.Weekly => FieldPrimaryStatus.Daily,
                    AggregationType.Monthly => FieldPrimaryStatus.Daily,
                    AggregationType.Curve => FieldPrimaryStatus.Curve,
                    AggregationType.Quarterly => FieldPrimaryStatus.Daily,
                    AggregationType.Yearly => FieldPrimaryStatus.Daily,
                    AggregationType.Intraday => FieldPrimaryStatus.Intraday,
                    AggregationType.Tick => FieldPrimaryStatus.Tick,
                    AggregationType.Seasonal => FieldPrimaryStatus.Daily,
                    AggregationType.Block => FieldPrimaryStatus.Tick,
                    var type => throw new NotSupportedException($"Unsupported aggregation type value: {_aggregationType.Value}")
                };
            }
        }

        /// <summary>
        /// Gets the aggregation type if assigned.
        /// </summary>
        /// <returns><see langword="true"/> if the <see cref="AggregationType"/> is assigned, <see langword="false"/> if it is the quote query context.</returns>
        /// <remarks>
        /// This differs from <see cref="TryGetEffectiveAggregationType(out AggregationType)"/> in that the seasonal context still gives an aggregation type of <see cref="AggregationType.Seasonal"/> making it suitable for the getquotes parameter.
        /// </remarks>
        public bool TryGetAggregationType(out AggregationType aggregationType)
        {
            // For the quote context the out value is just the enum default and should be ignored;
            // the return value tells which case applies.
            aggregationType = _aggregationType.GetValueOrDefault();
            return _aggregationType.HasValue;
        }
        public bool TryGetAggregationSpec(out Layout.AggregationSpec aggregationSpec)
        {
            if (_aggregationType is { } at)
            {
                // Only a seasonal spec carries the stored range, so a round trip through From
                // keeps seasonal contexts intact.
                aggregationSpec = at == AggregationType.Seasonal
                    ? new Layout.AggregationSpec(AggregationType.Seasonal, _seasonalRange)
                    : new Layout.AggregationSpec(at);
                return true;
            }

            aggregationSpec = default;
            return false;
        }
        public bool TryGetEffectiveAggregationType(out AggregationType aggregationType)
        {
            aggregationType = _aggregationType.GetValueOrDefault();

            // Example: a Seasonal context with range Week yields Weekly; a range other than Day,
            // Week or Month throws NotImplementedException.
            if (aggregationType == AggregationType.Seasonal)
                aggregationType = _seasonalRange switch
                {
                    SeasonalType.Day => AggregationType.Daily,
                    SeasonalType.Week => AggregationType.Weekly,
                    SeasonalType.Month => AggregationType.Monthly,
                    _ => throw new NotImplementedException()
                };

            return _aggregationType.HasValue;
        }

        public bool TryGetSeasonalRange(out SeasonalType seasonalRange)
        {
            seasonalRange = _seasonalRange;
            // The range is always written out, but it only has meaning when true is returned.
            return _aggregationType == AggregationType.Seasonal;
        }

        public override bool Equals(object obj)
        {
            return obj is QueryContext context && Equals(in context);
        }

        bool IEquatable<QueryContext>.Equals(QueryContext other)
        {
            return Equals(in other);
        }

        public bool Equals(in QueryContext other)
        {
            // A context built from AggregationType.Seasonal by the implicit conversion carries the
            // default range, so it equals From(SeasonalType) only for that default value.
            return _aggregationType == other._aggregationType
                && _seasonalRange == other._seasonalRange;
        }

        public override int GetHashCode()
        {
            // A null type contributes -1 to the combined hash.
            return HashCodeUtils.Combine(
                _aggregationType?.GetHashCode() ?? -1,
                _seasonalRange.GetHashCode());
        }

        public override string ToString()
        {
            // Example outputs: "Seasonal:Week", "Daily", and "Quote" for the context with no type.
            if (_aggregationType is { } at)
            {
                return at == AggregationType.Seasonal
                    ? $"{nameof(AggregationType.Seasonal)}:{_seasonalRange}"
                    : at.ToString();
            }

            return "Quote";
        }

        public static bool operator ==(QueryContext left, QueryContext right)
        {
            return left.Equals(in right);
        }

        public static bool operator !=(QueryContext left, QueryContext right)
        {
            return !left.Equals(in right);
        }

        /// <summary>
        /// Converting from AggregationType leaves the seasonal range at its default; the
        /// conversions to the field enums go through QueryType and PrimaryStatus, so they throw for
        /// unsupported types.
        /// </summary>
        public static implicit operator QueryContext(AggregationType aggregationType) => new QueryContext(aggregationType);
        public static implicit operator FieldQueryTypeSupport(QueryContext queryContext) => queryContext.QueryType;
        public static implicit operator FieldPrimaryStatus(QueryContext queryContext) => queryContext.PrimaryStatus;
    }

    public static class QueryContexts
    {
        /// <summary>
        /// Quote is default, meaning no aggregation type; the others use the implicit conversion
        /// from AggregationType.
        /// </summary>
        public static readonly QueryContext
            Quote = default,
            Daily = AggregationType.Daily,
            Weekly = AggregationType.Weekly,
            Monthly = AggregationType.Monthly,
            Quarterly = AggregationType.Quarterly,
            Yearly = AggregationType.Yearly,
            Intraday = AggregationType.Intraday,
            Tick = AggregationType.Tick,
            Block = AggregationType.Block,
            Curve = AggregationType.Curve;

        public static class Seasonal
        {
            /// <summary>
            /// Each seasonal context pairs AggregationType.Seasonal with its range through From.
            /// </summary>
            public static readonly QueryContext
                Daily = QueryContext.From(SeasonalType.Day),
                Weekly = QueryContext.From(SeasonalType.Week),
                Monthly = QueryContext.From(SeasonalType.Month);
        }
    }
}
