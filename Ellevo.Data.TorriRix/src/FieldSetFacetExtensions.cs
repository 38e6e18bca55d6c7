using QuadeRex.Diagnostics;
using System;

namespace Ellevo.Data.TorriRix
{
    public static class FieldSetFacetExtensions
    {
        /// <summary>
        /// Gets a <see cref="FieldSet"/> for field information for a symbol.
        /// </summary>
        /// <param name="facet"><see cref="FieldSetFacet"/> instance.</param>
        /// <param name="symbolEntity">The symbol whose fields are requested.</param>
        /// <returns>A <see cref="FieldSet"/> instance which may or may not become available immediately.</returns>
        /// <remarks>
        /// This method resolves the symbol; the FID group used is determined by the resolution of the symbol.
        /// </remarks>
        public static FieldSet GetFieldSet(this FieldSetFacet facet, SymbolEntity symbolEntity)
        {
            ThrowIfNull(facet);

            var key = SymbolFieldSetKey.From(symbolEntity);
            return facet.GetFieldSet(key);
        }

        /// <summary>
        /// Gets a <see cref="FieldSet"/> but specifying the FidGroup.
        /// </summary>
        /// <param name="facet">A <see cref="FieldSetFacet"/>.</param>
        /// <param name="fidGroup">The FidGroup in question.</param>
        /// <returns>A <see cref="FieldSet"/> instance which may still be unavailable.</returns>
        /// <remarks>
        /// This version of the method allows caller to specify a FID group directly.
        /// </remarks>
        public static FieldSet GetFieldSet(this FieldSetFacet facet, string fidGroup)
        {
            ThrowIfNull(facet);

            var key = FidGroupFieldSetKey.From(fidGroup);
            return facet.GetFieldSet(key);
        }

        /// <summary>
        /// Gets the 'default <see cref="FieldSet"/>'.
        /// </summary>
        /// <param name="facet">A <see cref="FieldSetFacet"/>.</param>
        /// <returns>The 'default' field set.</returns>
        public static FieldSet GetFieldSet(this FieldSetFacet facet)
        {
            ThrowIfNull(facet);

            return facet.GetFieldSet(DefaultFieldSetKey.Instance);
        }

        private static void ThrowIfNull(MarketConnection marketConnection)
        {
            if (marketConnection == null)
            {
                throw new NullReferenceException();
            }
        }
    }
}
