namespace Ellevo.Data
{
    /// <summary>
    /// Defines aggregate field interface.
    /// </summary>
    public interface AggregableField
    {
        Field WeightField { get; }
        FieldAggregationMethod AggregationMethod { get; }
    }
}
