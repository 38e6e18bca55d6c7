using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Type of underlier in a chain.
    /// </summary>
    public enum ChainUnderlierType
    {
        /// <summary>
        /// Simple underlier.
        /// </summary>
        Underlier = 0,

        /// <summary>
        /// Option root code.
        /// </summary>
        Root = 1
    }
}
