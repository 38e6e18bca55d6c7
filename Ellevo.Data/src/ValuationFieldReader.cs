namespace Ellevo.Data
{
    /// <summary>
    /// Reads a field as a price (double) value.
    /// </summary>
    public interface ValuationFieldReader : FieldReaderHelper<double?>
    {
    }
}
