namespace QuadeRex.Collections
{
    public static class ReadOnlyArrayExtensions
    {
        /// <summary>
        /// The array as a <see cref="ReadOnlyArray{T}"/> (not copied: the caller no longer changes it).
        /// </summary>
        public static ReadOnlyArray<T> AsReadOnlyArray<T>(this T[] array) => array;
    }
}
