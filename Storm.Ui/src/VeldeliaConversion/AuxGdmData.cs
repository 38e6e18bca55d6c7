/*
 * Holds the URI prefixes used by the Veldelia conversion and resolves MV field specs for a symbol,
 * choosing daily or intraday field lists by aggregation type. Both resolvers pass AuxTools a
 * per-symbol cache dictionary and a loader callback, so field collections loaded in one call can
 * be reused by later calls. InvalidateCaches empties both dictionaries, and the caches stay shared
 * state for every caller until then.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Data;

namespace Storm.Ui.VeldeliaConversion;

internal static class AuxGdmData
{

    public const string ModelUriMvPrefixEh = "#EH.";
    public const string ModelUriMvPrefixCh = "#CH.";
    public const string ModelUriMvPrefixGdm = "#GDM.";

    public const string RangeGdmPrefix = "range://";
    public const string ModelGdmPrefix = "model://";

    /// <summary>
    /// Joins the EH prefix, the category and the code; for category "A" and code "B" the result is
    /// "#EH.A/B".
    /// </summary>
    internal static string GetMvSymbolEH(string category, string code) => $"{ModelUriMvPrefixEh}{category}/{code}";

    internal static string GetMvSymbolCH(string category, string code) => $"{ModelUriMvPrefixCh}{category}/{code}";

    public const string CurveProfile = "CURVE";

    /// <summary>
    /// Keyed by symbol, it stores load tasks rather than finished collections, and serves all five
    /// daily-style aggregation types.
    /// </summary>
    private static readonly Dictionary<string, Task<IFieldCollection<FieldSpec>>> CachedDailyFields = new();

    private static readonly Dictionary<string, Task<IFieldCollection<FieldSpec>>> CachedIntradayFields = new();

    /// <summary>
    /// Clears both dictionaries, so later resolves have nothing cached to reuse and must obtain
    /// field collections again through their loaders.
    /// </summary>
    internal static void InvalidateCaches()
    {
        CachedDailyFields.Clear();
        CachedIntradayFields.Clear();
    }

    /// <summary>
    /// Returns the resolved collection's DefaultField. Gregorian, Rolling and the three reporting
    /// types read daily history fields, and Intraday reads intraday ones. Any other aggregation
    /// type throws NotImplementedException before a loader is called.
    /// </summary>
    internal static async ValueTask<FieldSpec?> ResolveMvDefaultField(
        string symbol,
        AggregationType aggregationType,
        IFieldLoader fieldLoader,
        CancellationToken cancellationToken)
        => (aggregationType switch
        {
            AggregationType.Gregorian
                or AggregationType.Rolling
                or AggregationType.ActualReporting
                or AggregationType.SeasonAdjustedReporting
                or AggregationType.EarningsReporting
                => await AuxTools.ResolveMvFieldCollectionAsync(
                    symbol,
                    CachedDailyFields,
                    () => fieldLoader.GetDailyHistoryFieldsAsync(symbol, cancellationToken)),
            AggregationType.Intraday
                => await AuxTools.ResolveMvFieldCollectionAsync(
                    symbol,
                    CachedIntradayFields,
                    () => fieldLoader.GetIntradayHistoryFieldsAsync(symbol, cancellationToken)),
            _ => throw new NotImplementedException()
        }).DefaultField;

    /// <summary>
    /// Uses the same routing as ResolveMvDefaultField. Here AuxTools also receives the profile name
    /// and a filter that excludes the default field. The call returns the name conversion together
    /// with the chosen field spec.
    /// </summary>
    internal static async ValueTask<(ResultNameConversion resultNameConversion, FieldSpec fieldSpec)> ResolveMvHistoryField(
        string gdmProfileName,
        string symbol,
        AggregationType aggregationType,
        IFieldLoader fieldLoader,
        CancellationToken cancellationToken)
        => aggregationType switch
        {
            AggregationType.Gregorian
                or AggregationType.Rolling
                or AggregationType.ActualReporting
                or AggregationType.SeasonAdjustedReporting
                or AggregationType.EarningsReporting
                => await AuxTools.ResolveMvFieldAsync(
                    gdmProfileName,
                    symbol,
                    CachedDailyFields,
                    () => fieldLoader.GetDailyHistoryFieldsAsync(symbol, cancellationToken),
                    f => !f.IsDefault),
            AggregationType.Intraday
                => await AuxTools.ResolveMvFieldAsync(
                    gdmProfileName,
                    symbol,
                    CachedIntradayFields,
                    () => fieldLoader.GetIntradayHistoryFieldsAsync(symbol, cancellationToken),
                    f => !f.IsDefault),
            _ => throw new NotImplementedException()
        };
}
