namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// What a converted range became.
    /// </summary>
    public enum ConversionTypes
    {
        Table,
        ForwardCurve,
        CurveSeries,
        GcbTable,
        GcbForwardCurve,
        GcbCurveSeries,
        GdmTimeSeries,
        GdmCurvesDeliveryDates,
        GdmCurvesTenors,
        GdmCurveSeries
    }
}
