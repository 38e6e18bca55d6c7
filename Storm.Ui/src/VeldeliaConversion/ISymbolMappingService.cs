using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// Maps the workbook's references to symbols on the server (<see cref="SymbolMappingService"/>).
    /// </summary>
    public interface ISymbolMappingService
    {
        Task<List<SymbolMapping>> GetSymbolMappings(IEnumerable<SymbolMappingRequest> symbols);
    }
}
