using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm.Layout
{
    /// <summary>
    /// A symbol selected for a curve series table (implemented by the add-in's symbol model).
    /// </summary>
    public interface ISelectedCurveSeriesSymbol : ISelectedSymbol
    {
        string SelectedFieldName { get; }

        ICurveDate CurveDateFrom { get; set; }

        ICurveDate CurveDateTo { get; set; }

        ForwardCurveValueType? SelectedValueType { get; set; }

        CurveVersionLabel SelectedVersion { get; }

        VeldeliaSymbolFrequency NativeFrequency { get; }

        IReadOnlyDictionary<ICurveDate, VeldeliaSymbolFrequency> CurveDateFrequencies { get; }

        RescaleAggregationType? RescaleAggregation { get; set; }

        RescaleInterpolation? RescaleInterpolation { get; set; }
    }
}
