using System;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A curve series that knows the date its curve is in effect for.
    /// </summary>
    public interface WithEffectiveCurveDate
    {
        DateTime? CurveEffectiveDate { get; }
    }

    /// <summary>
    /// A series whose rows name their symbol in a field.
    /// </summary>
    public interface WithSymbolField
    {
        Field<string> SymbolField { get; }
    }
}
