using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Field support for an xml query type. Used only internally by <see cref="Mv.Data.FieldSpec"/>.
    /// </summary>
    [Flags]
    public enum FieldQueryTypeSupport
    {
        None = 0,
        Quote = 0x1 << 0,
        Daily = 0x1 << 1,
        Intraday = 0x1 << 2,
        Tick = 0x1 << 3,
        Curve = 0x1 << 4,
        All = 0x1F,
        ForwardCurve = Curve,
        RequestLine = 0x1 << 5
    }
}
