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
        OptionOnly
    }
}
