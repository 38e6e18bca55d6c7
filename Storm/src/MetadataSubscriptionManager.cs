/*
 * Answers description requests for a symbol. The field name is checked against a fixed list, the
 * symbol is resolved through the connection set's symbol search, and a description string is built
 * with optional unit, currency, symbol and field-name parts. The work runs as tasks. A result that
 * is already finished is returned at once; otherwise the caller gets a waiting value and the final
 * result arrives later through NewUpdate. Dispose only stops those late updates from being raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;
using MarketSymbol = Ellevo.Data.MarketSymbol;

namespace Storm;

public class MetadataSubscriptionManager : IDisposable
{
    private readonly ConnectionSet _connections;
    private readonly ILogger _log;
    private readonly HashSet<RequestID> _requests = new();
    private bool _disposed;

    /// <summary>
    /// Accepted names for IsMetadataField, compared ignoring case, so "DESC" passes too.
    /// </summary>
    private static readonly string[] __metadataFields = { "Description", "desc", "d" };

    public string ProbeName => "metadata";

    public event RequestUpdateHandler? NewUpdate;

    public MetadataSubscriptionManager(ConnectionSet connections, ILogger log)
    {
        _connections = connections;
        _log = log;
    }
    
    private void Log(string line)
    {
        _log?.Log(line);
    }

    public static bool IsMetadataField(string fld)
    {
        return __metadataFields.Contains(fld, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Description formulas carry one flag for both unit and currency, and always include the field
    /// name.
    /// </summary>
    internal UpdateValue Subscribe(RequestID topicID, string symbolName, string fieldName, bool alwaysShowUnitAndCurrency, DescriptionFormula descriptionFormula)
    {
        return MakeSubscription(topicID, symbolName, fieldName, descriptionFormula.SymbolData, alwaysShowUnitAndCurrency, alwaysShowUnitAndCurrency, descriptionFormula.ShowSymbol, true);
    }
    
    /// <summary>
    /// Each description part maps to one flag of MakeSubscription; SymbolData is taken as non-null
    /// here.
    /// </summary>
    internal UpdateValue Subscribe(RequestID topicID, string symbolName, string fieldName, GvDescriptionParts parts, HistoryFormula formula)
    {
        return MakeSubscription(topicID, symbolName, fieldName, formula.SymbolData!, parts.Has(GvDescriptionParts.UnitDetails), parts.Has(GvDescriptionParts.CurrencyDetails), parts.Has(GvDescriptionParts.Symbol), parts.Has(GvDescriptionParts.FieldName));
    }

    private UpdateValue MakeSubscription(RequestID topicId, string symbolName, string fieldName, SymbolData symbolData, bool showUnit, bool showCurrency, bool showSymbol, bool showFieldName)
    {
        if (!IsMetadataField(fieldName))
        {
            return new UpdateValue($"ERROR: Unknown field {fieldName}", ReturnCode.Error);
        }

        // Recorded before resolution starts, so the topic is known even while its result is still
        // pending; Unsubscribe removes it again.
        _requests.Add(topicId);
        string symbol = symbolName.Trim();

        Task<IEnumerable<Ellevo.Data.MarketSymbol>> resolved = ResolveSymbol(symbol);
        // The field name is passed only when it should show; null leaves it out of the
        // description.
        Task<UpdateValue> task = DescriptionFor(resolved, showFieldName ? symbolData.Field : null, showUnit, showCurrency, symbolData, showSymbol);
        return ResultOrWait(task, topicId);
    }

    private async Task<IEnumerable<Ellevo.Data.MarketSymbol>> ResolveSymbol(string symbol)
    {
        var facet = _connections.AsFacet<SymbolSearchFacet>();
        SymbolResolutionResult resolutionResult = await facet.Resolve(symbol);
        if (resolutionResult.IsValidSymbol == true)
        {
            return new[] { resolutionResult };
        }
        // Inside an async method this faults the returned task instead of throwing to the caller;
        // DescriptionFor catches it and reports "ERROR: Invalid symbol: ...".
        throw new Exception($"Invalid symbol: {symbol}");
    }

    private UpdateValue ResultOrWait(Task<UpdateValue> task, RequestID topicID)
    {
        // A task that finished synchronously is answered directly, and no NewUpdate event follows.
        if (task.IsCompleted)
        {
            return task.Result;
        }
        // The continuation runs on the synchronization context that is current at subscription
        // time, so this must be called where one exists; after Dispose the late result is dropped.
        task.ContinueWith(r => { if (!_disposed) NewUpdate(topicID, r.Result); }, TaskScheduler.FromCurrentSynchronizationContext());
        return UpdateValues.WaitingForData;
    }

    private async Task<UpdateValue> DescriptionFor(Task<IEnumerable<MarketSymbol>> resolved, string? fieldName, bool showUnit, bool showCurrency, SymbolData symbol, bool showSymbolName)
    {
        try
        {
            IEnumerable<MarketSymbol> symbols = await resolved;
            if (symbols.Count() > 0)
            {
                MarketSymbol marketSymbol = symbols.First();
                var builder = new ConversionsBuilder();
                // Unit details bring the conversion factor and, only when currency is also
                // requested, the currency; with showUnit false and showCurrency true, only the
                // currency is set.
                if (showUnit)
                {
                    builder.Unit = marketSymbol.TryGetLotUnit();
                    builder.UnitConversionFactor = marketSymbol.TryGetConversionFactor();
                    builder.Currency = showCurrency ? marketSymbol.TryGetExchangeCurrency() : null;
                }
                else if (showCurrency)
                {
                    builder.Currency = marketSymbol.TryGetExchangeCurrency();
                }

                var conversions = new Conversions(builder);
                string symbolDescription = SymbolDescription.Create(marketSymbol.Description, symbol, conversions, fieldName, showSymbolName);
                return new UpdateValue(symbolDescription, ReturnCode.Ok);
            }
            return new UpdateValue("ERROR: Symbol not found", ReturnCode.Error);
        }
        catch (Exception error)
        {
            // Any failure in resolution or building becomes an error value instead of a faulted
            // task.
            return new UpdateValue($"ERROR: {error.Message}", ReturnCode.Error);
        }
    }

    public bool Unsubscribe(RequestID topicID)
    {
        return _requests.Remove(topicID);
    }
    
    public IEnumerable<string> Probe(string param)
    {
        return Enumerable.Empty<string>();
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
