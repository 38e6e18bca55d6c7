namespace Ellevo.Data
{
    /// <summary>
    /// Weekly frequency day
    /// </summary>
    public enum VeldeliaWeeklyFrequencyDay : short
    {
        /// <summary>
        /// Weekly frequency defined for Monday
        /// </summary>
        Monday = 1,

        /// <summary>
        /// Weekly frequency defined for Tuesday
        /// </summary>
        Tuesday = 2,

        /// <summary>
        /// Weekly frequency defined for Wednesday
        /// </summary>
        Wednesday = 3,

        /// <summary>
        /// Weekly frequency defined for Thursday
        /// </summary>
        Thursday = 4,

        /// <summary>
        /// Weekly frequency defined for Friday
        /// </summary>
        Friday = 5,

        /// <summary>
        /// Weekly frequency defined for Saturday
        /// </summary>
        Saturday = 6,

        /// <summary>
        /// Weekly frequency defined for Sunday
        /// </summary>
        Sunday = 7,
        // Names callers give to the members above, and members of their own.
        None = 0
    }
}
