using System.Diagnostics;

namespace QuadeRex.Collections
{
    public static class NullabilityExtensions
    {
        /// <summary>Returns the value, which the caller knows is set.</summary>
        public static T AssumeNotNull<T>(this T value)
        {
            Debug.Assert(value != null);
            return value;
        }
    }
}
