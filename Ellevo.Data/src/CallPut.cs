namespace Ellevo.Data
{
    /// <summary>
    /// Predefined CallPut values.
    /// </summary>
    public enum CallPut
    {
        /// <summary>
        /// Call option.
        /// </summary>
        Call = 0,

        /// <summary>
        /// Put option.
        /// </summary>
        Put = 1
    }
}
