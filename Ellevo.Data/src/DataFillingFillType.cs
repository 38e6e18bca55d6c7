using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// Data filling type modes.
    /// </summary>
    public enum DataFillingFillType
    {
        /// <summary>
        /// Fill forward.
        /// </summary>
        [DisplayNameEx("fill forward")]
        FillForward = 0,

        /// <summary>
        /// Fill backward.
        /// </summary>
        [DisplayNameEx("fill backward")]
        FillBackward = 1,
        
        /// <summary>
        /// Average.
        /// </summary>
        [DisplayNameEx(@"average")]
        Average = 2,

        /// <summary>
        /// Interpolate.
        /// </summary>
        [DisplayNameEx(@"interpolate")]
        Interpolate = 3,
        // Names callers give to the members above, and members of their own.
        Normal = FillForward
    }
}
