using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Time series combined from several curves
    /// </summary>
    public interface ICombinedCurveTimeSeries : TimeSeries
    {
        Field CommonDefaultField { get; }
        IEnumerable<Field> CommonAvailableFields { get; }
        WithFieldSetId CommonIdHolder { get; }
    }
}
