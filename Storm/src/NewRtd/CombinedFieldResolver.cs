/*
 * Resolves a field name for a group of symbols by handing only the first symbol to the
 * single-symbol FieldResolver it wraps.
 */
using QuadeRex.Diagnostics;
using Ellevo.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Storm.NewRtd
{
    /// <summary>
    /// Resolve field name on combined securities.
    /// </summary>
    internal class CombinedFieldResolver : IFieldResolver<IReadOnlyList<SymbolData>>
    {
        private readonly FieldResolver _fieldResolver;

        public CombinedFieldResolver(FieldResolver fieldResolver)
        {
            ExceptionHelpers.ThrowIfNull(fieldResolver, nameof(fieldResolver));

            _fieldResolver = fieldResolver;
        }

        public async ValueTask<string> ResolveFieldAsync(IReadOnlyList<SymbolData> symbols, string fieldName)
        {
            // Other symbols in the list are ignored, and First throws InvalidOperationException on
            // an empty list.
            var symbol = symbols.First();

            return await _fieldResolver.ResolveFieldAsync(symbol, fieldName);
        }
    }
}
