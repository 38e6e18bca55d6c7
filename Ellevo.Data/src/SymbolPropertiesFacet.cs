using System.Threading;
using System.Threading.Tasks;

namespace Ellevo.Data
{
  public interface SymbolPropertiesFacet : MarketConnection
  {
    System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<SymbolProperty>> GetSymbolProperties(SymbolEntity symbol, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken));
    Ellevo.Data.SynchronizedResult<System.Text.Json.JsonElement> GetSymbolInformation(SymbolEntity symbol, System.Threading.CancellationToken cancellation = default(System.Threading.CancellationToken));
    // A connection that keeps the information it got queries it again when forceRefresh is set; the others always query.
    Ellevo.Data.SynchronizedResult<System.Text.Json.JsonElement> GetSymbolInformation(SymbolEntity symbol, bool forceRefresh) => GetSymbolInformation(symbol);
  }
}
