using System;

namespace QuadeRex.Functional
{
    public static class Actions
    {
        /// <summary>
        /// An action that does nothing.
        /// </summary>
        public static readonly Action Empty = () => { };
    }
}
