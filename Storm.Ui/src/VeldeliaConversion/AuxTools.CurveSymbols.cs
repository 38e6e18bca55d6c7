using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex.Collections;
using Storm.Layout;
using Storm.Ui.Properties;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// The curve symbols of a converted curve block and the frequency and rescaling a curve series asks for.
    /// </summary>
    internal static partial class AuxTools
    {
        /// <summary>
        /// The forward curve of each curve model: its mapped symbol on the model's curve date, with the precision that shows
        /// the <paramref name="count"/> values under the model.
        /// </summary>
        internal static Task<SelectedForwardCurveSymbol[]> GetSelectedForwardCurveSymbols(ReadOnlyArray<GcbCurveData> curves, ICachedSheet cachedSheet,
            QuotesDirection direction, int count, List<string> issues, IConversionHelper conversionHelper, bool isGcb, CancellationToken cancellationToken)
        {
            var symbolInfos = GetCurveSymbols(curves, cachedSheet, direction, count, issues, isGcb)
                .Select(c => (c.Symbol, GetCurveDate(c.Curve), (ICurveDate)null, c.Precision));
            return conversionHelper.ResolveForwardCurveSymbolsAsync(symbolInfos.ToList(), cancellationToken);
        }

        /// <summary>
        /// The curve series of each curve model: its mapped symbol over the curve dates of the block (the first to the last
        /// index), rescaled as asked, with the precision that shows the values under the model.
        /// </summary>
        internal static Task<SelectedCurveSeriesSymbol[]> GetSelectedCurveSeriesSymbols(ReadOnlyArray<GcbCurveData> curves,
            RescaleAggregationType? rescaleAggregationType, ICachedSheet cachedSheet, QuotesDirection direction, IReadOnlyList<System.DateTime> curveIndexes,
            List<string> issues, IConversionHelper conversionHelper, bool isGcb, CancellationToken cancellationToken)
        {
            ICurveDate from = curveIndexes.Count > 0 ? new ExactDate { Date = curveIndexes.Min() } : null;
            ICurveDate to = curveIndexes.Count > 0 ? new ExactDate { Date = curveIndexes.Max() } : null;
            var symbolInfos = GetCurveSymbols(curves, cachedSheet, direction, curveIndexes.Count, issues, isGcb)
                .Select(c => (c.Symbol, from, to, c.Precision));
            return conversionHelper.ResolveCurveSeriesSymbolsAsync(symbolInfos.ToList(), rescaleAggregationType, cancellationToken);
        }

        /// <summary>The frequency a range asks for (null: the symbol's own); seconds are taken as minutes, with an issue.</summary>
        internal static VeldeliaSymbolFrequency GetFrequency(GdmRangeUri rangeUri, List<string> issues)
        {
            int interval = System.Math.Max(1, rangeUri.Interval);
            switch (rangeUri.FrequencyMethod)
            {
                case FrequencyMethod.Default:
                    return null;
                case FrequencyMethod.Secondly:
                    issues.Add(Resources.VeldeliaConversion_Issues_GdmSecondlyFrequency);
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Minutely);
                case FrequencyMethod.Minutely:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Minutely, interval);
                case FrequencyMethod.Minutely5:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Minutely, 5);
                case FrequencyMethod.Minutely10:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Minutely, 10);
                case FrequencyMethod.Minutely15:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Minutely, 15);
                case FrequencyMethod.Minutely30:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Minutely, 30);
                case FrequencyMethod.Hourly:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Hourly, interval);
                case FrequencyMethod.Daily:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Daily, interval);
                case FrequencyMethod.Business:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Business, interval);
                case FrequencyMethod.Weekly:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Weekly, interval);
                case FrequencyMethod.Monthly:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Monthly, interval);
                case FrequencyMethod.Quarterly:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Quarterly, interval);
                case FrequencyMethod.Annually:
                    return new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Annual, interval);
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(rangeUri.FrequencyMethod), rangeUri.FrequencyMethod, null);
            }
        }

        /// <summary>
        /// How a curve series is rescaled to the frequency a range asks for: none when it asks for none or its scale has no
        /// counterpart.
        /// </summary>
        internal static RescaleAggregationType? GetRescaleAggregationTypeCurveSeries(ScaleMethod scaleMethod, VeldeliaSymbolFrequency frequency,
            IReadOnlyList<System.DateTime> curveIndexes)
        {
            if (frequency == null || curveIndexes.Count == 0)
                return null;
            switch (scaleMethod)
            {
                case ScaleMethod.Averaged: return RescaleAggregationType.Average;
                case ScaleMethod.Summed: return RescaleAggregationType.Sum;
                case ScaleMethod.Beginning: return RescaleAggregationType.First;
                case ScaleMethod.End: return RescaleAggregationType.Last;
                case ScaleMethod.High: return RescaleAggregationType.High;
                case ScaleMethod.Low: return RescaleAggregationType.Low;
                default: return null;
            }
        }

        private static ICurveDate GetCurveDate(GcbCurveData curve)
        {
            if (curve.CellOnDate != null)
                return new CellReferenceDate(curve.CellOnDate, null, curve.OnDate);
            return curve.OnDate.HasValue ? new ExactDate { Date = curve.OnDate.Value } : null;
        }

        /// <summary>The mapped symbol of each curve and the precision of its values; a curve with none is an issue, and no curve is taken.</summary>
        private static List<(GcbCurveData Curve, string Symbol, SymbolPrecision Precision)> GetCurveSymbols(IEnumerable<GcbCurveData> curves,
            ICachedSheet cachedSheet, QuotesDirection direction, int count, List<string> issues, bool isGcb)
        {
            var result = new List<(GcbCurveData, string, SymbolPrecision)>();
            bool hadIssue = false;
            foreach (var curve in curves)
            {
                var symbol = curve.SymbolMapping?.TranslatedSymbol;
                if (string.IsNullOrEmpty(symbol))
                {
                    issues.Add(string.Format(isGcb ? Resources.VeldeliaConversion_Issues_GdmNoSymbolFound : Resources.VeldeliaConversion_Issues_GdmNoSymbolCurveFound,
                        curve.Category + "/" + curve.Code));
                    hadIssue = true;
                    continue;
                }
                result.Add((curve, symbol, GetMaxPrecision(GetStringValues(curve.Column, curve.Row, cachedSheet, direction, count))));
            }
            if (hadIssue)
                throw new GdmCurveConfigException();
            return result;
        }
    }
}
