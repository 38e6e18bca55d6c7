using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// Forward curve value type.
    /// </summary>
    public enum ForwardCurveValueType
    {
        [DisplayNameEx("Price")] // Horator: DYN=VAL
        Price = 0,

        [DisplayNameEx("Spread")] // Horator: DYN=SPD
        Spread = 1,

        [DisplayNameEx("Spread %")] // Horator: DYN=PSPD
        SpreadPercent = 2,

        [DisplayNameEx("Relative")] // Horator: DYN=RSPD
        Relative = 3,

        [DisplayNameEx("Relative %")] // Horator: DYN=PRSPD
        RelativePercent = 4,

        [DisplayNameEx("Spread (OI-WAVE)")] // Horator: DYN=SDIF
        SpreadWave = 5,

        [DisplayNameEx("Spread % (OI-WAVE)")] // Horator: DYN=PSDIF
        SpreadPercentWave = 6,

        [DisplayNameEx("Spread (OI-WAVE = 100%)")] // Horator: DYN=SP100W
        Spread100PercentWave = 7,

        [DisplayNameEx("Spread (AVG)")] // Horator: DYN=SAVG
        SpreadAvg = 8
    }
}
