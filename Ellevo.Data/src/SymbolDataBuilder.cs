/*
 * Collects per-symbol settings in freely settable properties, grouped by the type each set
 * corresponds to. No value is checked or derived here, so every property holds exactly what was
 * last assigned, or its initial value.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    public class SymbolDataBuilder
    {
        // Fields from 'SymbolData'
        public string? Symbol { get; set; }
        public Conversions? Conversions { get; set; }
        public LeadLagOptions? LeadLag { get; set; }
        public RolloverOptions? Rollover { get; set; }
        public ISOParams? IsoParams { get; set; }
        public int? DaysIntoAccount { get; set; }
        public int? WeekStartDay { get; set; }
        /// <summary>
        /// Starts as a shared empty read-only array rather than null, so readers can iterate it
        /// without a null check.
        /// </summary>
        public ReadOnlyArray<KeyValuePair<string, FieldAggregationMethod>> FieldsAggregationMethods { get; set; } = EmptyReadOnlyArray<KeyValuePair<string, FieldAggregationMethod>>.Instance;
        /// <summary>
        /// This is a plain bool, so it reads false until set and cannot express "unset", unlike the
        /// nullable SettleForClose.
        /// </summary>
        public bool SkipWeekendsWhenAggregating { get; set; }
        public AggregationMethods? AggregationMethods { get; set; }
        public TradingSession? TradingSession { get; set; }
        public DateTime? ForDate { get; set; }
        public string? Field { get; set; }
        public ForwardCurveValueType? ValueType { get; set; }
        public List<string>? SelectedFields { get; set; }
        public string? CurveDate { get; set; }
        /// <summary>
        /// Unlike most properties here this one is not nullable, so an untouched builder holds the
        /// enum's default value.
        /// </summary>
        public CurveVersionLabel CurveVersion { get; set; }
        public string? CurveDateTo { get; set; }
        public bool? SettleForClose { get; set; }
        public string? Calendar { get; set; }
        public double? OptionVolatility { get; set; }
        public string? Underlier { get; set; }
        public bool CurveBuilderViable { get; set; }

        // Fields from 'GenericSymbol'
        public VeldeliaSymbolFrequency? Frequency { get; set; }
        public RescaleAggregationType? RescaleAggregation { get; set; }
        public RescaleInterpolation? RescaleInterpolation { get; set; }
    }
}
