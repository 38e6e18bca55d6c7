using System;

namespace Storm.NewRtd
{
    /// <summary>
    /// Listens to an intraday page and tells it how many bars before a reference date it needs.
    /// </summary>
    internal interface IIntradaySeriesListener
    {
        (int, DateTime?) OffsetRequirementFor(IOffsetIntradayDataProvider series, DateTime? referenceDate);
    }
}
