namespace Ellevo.Data
{
    /// <summary>
    /// Reads one record of a time series: its time and its field values.
    /// </summary>
    public interface FieldReader : TimeReader, FieldValueReader
    {
    }
}
