using System;

namespace Storm.Layout
{
    /// <summary>
    /// Parts that a curve series header shows.
    /// </summary>
    [Flags]
    public enum CurveSeriesHeaderOutputParts
    {
        None = 0,
        Description = 0x1,
        CurveDate = 0x2,
        EffectiveDate = 0x4
    }
}
