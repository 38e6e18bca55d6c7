namespace Ellevo.Data
{
    /// <summary>
    /// Types of root symbols
    /// </summary>
    public enum RootSymbolType
    {
        /// <summary>
        /// Forward Curve
        /// </summary>
        ForwardCurve,

        /// <summary>
        /// Option Only
        /// </summary>
        OptionOnly,
        // Names callers give to the members above, and members of their own.
        Futures,
        Options
    }
}
