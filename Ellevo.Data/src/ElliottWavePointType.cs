namespace Ellevo.Data
{
    /// <summary>
    /// Elliot wave point type.
    /// </summary>
    public enum ElliottWavePointType
    {
        /// <summary>
        /// Peak.
        /// </summary>
        Peak = 0,

        /// <summary>
        /// Trough.
        /// </summary>
        Trough = 1
    }
}
