using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The marker fields of a continuation chart (a daily series continued by its forward curve): whether a bar is shaded
    /// (it comes from the curve) and whether its time is drawn (the last daily bar).
    /// </summary>
    public static class ContinuationTimeSeries
    {
        public static readonly Field<bool> DrawShade = new CustomField<bool>("DrawShade", FieldDataType.General, "Bar continued by the forward curve");

        public static readonly Field<bool> DrawTime = new CustomField<bool>("DrawTime", FieldDataType.General, "Last bar of the daily series");

        public static readonly IReadOnlyList<Field> All = new Field[] { DrawShade, DrawTime };
    }
}
