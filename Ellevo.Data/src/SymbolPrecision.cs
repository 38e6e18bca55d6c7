using QuadeRex.Reflection;
using System.Xml.Serialization;

namespace Ellevo.Data
{
    /// <summary>
    /// Price Precision
    /// </summary>
    public enum SymbolPrecision
    {
        /// <summary>
        /// Ones  (0)
        /// </summary>
        [DisplayNameEx("0")]
        Ones,
        /// <summary>
        /// Tenths (0.0)
        /// </summary>
        [DisplayNameEx("0.0")]
        Tenths,
        /// <summary>
        /// Hundredths (0.00)
        /// </summary>
        [DisplayNameEx("0.00")]
        Hundredths,
        /// <summary>
        /// Thousandths (0.000)
        /// </summary>
        [DisplayNameEx("0.000")]
        Thousandths,
        /// <summary>
        /// Ten Thousandths (0.0000)
        /// </summary>
        [DisplayNameEx("0.0000")]
        TenThousandths,
        /// <summary>
        /// Hundred Thousandths (0.00000)
        /// </summary>
        [DisplayNameEx("0.00000")]
        HundredThousandths,
        /// <summary>
        /// Millionths (0.000000)
        /// </summary>
        [DisplayNameEx("0.000000")]
        Millionths,
        /// <summary>
        /// The symbol's own precision
        /// </summary>
        Normal,
        /// <summary>
        /// The symbol's own precision, with more digits
        /// </summary>
        Precise,
        // Precisions the add-in's symbol models and conversion name.
        Hourly = 9,
        DailyAndIntraday = 10,
        UniformSignificantDigits = 11,
    }
}
