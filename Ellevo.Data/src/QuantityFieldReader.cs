namespace Ellevo.Data
{
    /// <summary>
    /// Reads a field as a quantity (long) value.
    /// </summary>
    public interface QuantityFieldReader : FieldReaderHelper<long?>
    {
    }
}
