using System;

namespace Ellevo.Data
{
    [Flags]
    public enum QuantityFormatType
    {
        None = 0,
        DigitGrouping = 0x1,
        Suffix = 0x2,
        // Names callers give to the members above.
        SeparateThousands = DigitGrouping,
        Scaled = Suffix,
    }
}
