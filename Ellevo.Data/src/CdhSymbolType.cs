using System;
using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// Type of root Cdh symbol.
    /// </summary>
    public enum CdhSymbolType
    {
        /// <summary>
        /// Interest Rates.
        /// </summary>
        [DisplayNameEx("Interest Rates")]
        IR = 0,
        /// <summary>
        /// Forex.
        /// </summary>
        [DisplayNameEx("Forex")]
        FX = 1,
        /// <summary>
        /// Forex Forward.
        /// </summary>
        [DisplayNameEx("Forex Forward")]
        FXF = 2,
        /// <summary>
        /// Futures.
        /// </summary>
        [DisplayNameEx("Futures")]
        F = 3,
        /// <summary>
        /// Spot.
        /// </summary>
        [DisplayNameEx("SPOT")]
        SP = 4,
        /// <summary>
        /// Spot Futures.
        /// </summary>
        [DisplayNameEx("Spot Futures")]
        SF = 5,
        /// <summary>
        /// Series.
        /// </summary>
        [DisplayNameEx("Series")]
        SERIES = 6,
        /// <summary>
        /// Futures Curve.
        /// </summary>
        [DisplayNameEx("Curve Series")]
        CS = 7,
        /// <summary>
        /// Futures Option.
        /// </summary>
        [DisplayNameEx("Options")]
        FO = 8,
        /// <summary>
        /// Unspecified security type.
        /// </summary>
        [DisplayNameEx("Other")]
        OTHER = 9,
    }
}
