using System;

namespace Storm.Layout
{
    /// <summary>
    /// Parts of a symbol description that a GvDescription formula shows (written into the formula as an integer).
    /// </summary>
    [Flags]
    public enum GvDescriptionParts
    {
        None = 0,
        SymbolName = 0x1,
        Description = 0x2,
        CurrencyAndSource = 0x4,
        Unit = 0x8,
        Field = 0x10,

        Symbol = SymbolName,
        CurrencyDetails = CurrencyAndSource,
        UnitDetails = Unit,
        FieldName = Field
    }
}
