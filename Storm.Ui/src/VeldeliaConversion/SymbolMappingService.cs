/*
 * Fetches symbol mappings over the Avalanche connection. Each request is stamped with the
 * service's workbook name, and the requests are cut into batches of 50. Each batch is posted as
 * JSON in turn, its response is read back through Transform, and the results are joined in request
 * order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using Newtonsoft.Json;
using Storm.DataSource;

namespace Storm.Ui.VeldeliaConversion;

public class SymbolMappingService : ISymbolMappingService
{
    private readonly ConnectionSet _connectionSet;
    private readonly string _workbookName;
    private const string CommandGetSymbolMapping = "WSAPI.GetSymbolMapping";

    public SymbolMappingService(ConnectionSet connectionSet, string workbookName)
    {
        _connectionSet = connectionSet;
        _workbookName = workbookName;
    }

    public async Task<List<SymbolMapping>> GetSymbolMappings(IEnumerable<SymbolMappingRequest> symbols)
    {
        var symbolsArr = symbols as SymbolMappingRequest[] ?? symbols.ToArray();

        // This sets Workbook on the caller's own request objects, because ToArray copies only
        // references.
        foreach (var t in symbolsArr)
        {
            t.Workbook = _workbookName;
        }
        
        // Index / 50 groups the requests by position: 120 requests give batches of 50, 50 and 20.
        var symbolRequestList = symbolsArr.Select(
            (symbol, index) => new { Symbol = symbol, Index = index })
            .GroupBy(item => item.Index / 50)
            .Select(group => group.Select(item => item.Symbol)
                .ToList());

        var symbolMappings = new List<SymbolMapping>();

        foreach (var symbolsBatch in symbolRequestList)
        {
            // Batches are awaited one after another, not in parallel.
            symbolMappings.AddRange(await GetSymbolMappingsBatch(symbolsBatch));
        }

        return symbolMappings;
    }

    /// <summary>
    /// Reads the whole response as UTF-8 text and deserialises it as a JSON array of mappings.
    /// </summary>
    public List<SymbolMapping> Transform(Stream stream, int count)
    {
        string mappedData = null;
        using (var sr = new StreamReader(stream, Encoding.UTF8, false))
        {
            mappedData = sr.ReadToEnd();
        }
        return JsonConvert.DeserializeObject<List<SymbolMapping>>(mappedData);
    }

    /// <summary>
    /// Posts one batch to the WSAPI.GetSymbolMapping command with no query parameters and
    /// CancellationToken.None.
    /// </summary>
    private Task<List<SymbolMapping>> GetSymbolMappingsBatch(IEnumerable<SymbolMappingRequest> symbolsBatch)
    {
        return _connectionSet.AvalancheConnection.Send(
            CommandGetSymbolMapping,
            RequestFormat.Json,
            RequestMethod.Post,
            new List<QueryParameter>(),
            Transform,
            CancellationToken.None,
            requestBody: JsonConvert.SerializeObject(symbolsBatch),
            contentType: "application/json");
    }
}
