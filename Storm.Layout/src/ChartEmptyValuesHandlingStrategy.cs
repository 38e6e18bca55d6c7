namespace Storm.Layout
{
    /// <summary>
    /// How a chart shows empty cells.
    /// </summary>
    public enum ChartEmptyValuesHandlingStrategy
    {
        Empty,
        PlotAsZeros,
        InterpolateValues,

        Zero = PlotAsZeros,
        Interpolate = InterpolateValues
    }
}
