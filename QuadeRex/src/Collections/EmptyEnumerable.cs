using System.Collections.Generic;

namespace QuadeRex.Collections
{
    public static class EmptyEnumerable<T>
    {
        public static readonly IEnumerable<T> Instance = EmptyArray<T>.Instance;

        public static IEnumerable<T> Value => Instance;
    }
}
