using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Collections
{
    public static class ReadOnlyCollectionExtensions
    {
        /// <summary>
        /// A collection of <paramref name="count"/> times the value.
        /// </summary>
        public static IReadOnlyCollection<T> MakeRepeater<T>(int count, T value) => Enumerable.Repeat(value, count).ToArray();
    }
}
