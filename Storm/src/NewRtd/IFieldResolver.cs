using System.Threading.Tasks;

namespace Storm.NewRtd
{
    /// <summary>
    /// Finds the name under which the server knows a field of a symbol.
    /// </summary>
    internal interface IFieldResolver<TSymbol>
    {
        ValueTask<string> ResolveFieldAsync(TSymbol symbol, string fieldName);
    }
}
