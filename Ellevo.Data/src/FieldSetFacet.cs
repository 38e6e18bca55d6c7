using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Exposes field sets.
    /// </summary>
    public interface FieldSetFacet : MarketConnection
    {
        /// <summary>
        ///  Obtains FieldSet based on FieldSetKey.
        /// </summary>
        FieldSet GetFieldSet(FieldSetKey fieldSetKey);

        /// <summary>
        /// Serializes FieldSetId.
        /// </summary>
        string SerializeFieldSetId(FieldSetId fieldSetId);

        /// <summary>
        /// Deserializes FieldSetId.
        /// </summary>
        /// <param name="fieldSetId"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        bool TryDeserializeFieldSetId(string s, out FieldSetId fieldSetId);

        /// <summary>
        /// Obtains FieldSetId for market symbol.
        /// </summary>
        FieldSetId GetFieldSetId(MarketSymbol marketSymbol);
    }
}
