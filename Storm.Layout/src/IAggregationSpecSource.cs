namespace Storm.Layout
{
    public delegate void AggregationInfoChangedHandler(object sender);

    public interface IAggregationSpecSource
    {
        AggregationSpec AggregationSpec { get; }

        event AggregationInfoChangedHandler AggregationSpecChanged;
    }
}
