using System.Collections.Generic;

namespace Storm.Ui
{
    /// <summary>
    /// The currency and unit conversions the user chose per symbol, applied to new tables.
    /// </summary>
    internal interface IConversionSettings
    {
        IDictionary<string, CurrencyInfo> DefaultCurrencyConversions { get; }

        IDictionary<string, UnitInfo> DefaultUnitConversions { get; }

        bool ApplyCurrencyConversionAutomatically { get; set; }

        bool ApplyUnitConversionAutomatically { get; set; }
    }
}
