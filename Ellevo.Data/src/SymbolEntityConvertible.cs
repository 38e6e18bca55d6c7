namespace Ellevo.Data
{
    /// <summary>
    /// Something that can be converted to a symbol entity
    /// </summary>
    public interface SymbolEntityConvertible
    {
        SymbolEntityConvertibleResult AsSymbolEntity();
    }
}
