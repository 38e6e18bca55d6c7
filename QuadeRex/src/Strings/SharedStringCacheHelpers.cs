/*
 * Applies the shared string cache to whole arrays. GetCached replaces each element in place with
 * its cached instance and returns the same array, while GetCachedCopy leaves the input untouched
 * and fills a new one. Overloads without an accessor lock SharedStringCache.Instance once for the
 * whole loop and release it when the using block ends. Overloads taking an accessor reuse a lock
 * the caller already holds. Null elements stay null.
 */
using QuadeRex.Collections;

namespace QuadeRex.Strings
{
    public static class SharedStringCacheHelpers
    {
        public static string GetCached(this string str) => SharedStringCache.Instance.Get(str);

        public static string[] GetCached(this string[] strings)
        {
            if (strings is null)
                return null;

            // Empty input returns EmptyArray<string>.Instance, so the caller's own array is not
            // handed back.
            if (strings.Length == 0)
                return EmptyArray<string>.Instance;

            using (var accessor = SharedStringCache.Instance.BeginAccess())
            {
                for (var i = 0; i < strings.Length; i++)
                    strings[i] = accessor.Get(strings[i]);
                return strings;
            }
        }

        /// <summary>
        /// Use this only while the accessor is undisposed, since its lock is what guards these
        /// lookups.
        /// </summary>
        public static string[] GetCached(this string[] strings, StringCache.LockedAccessor accessor)
        {
            if (strings is null)
                return null;

            if (strings.Length == 0)
                return EmptyArray<string>.Instance;

            for (var i = 0; i < strings.Length; i++)
                strings[i] = accessor.Get(strings[i]);
            return strings;
        }

        public static string[] GetCachedCopy(this string[] strings)
        {
            if (strings is null)
                return null;

            if (strings.Length == 0)
                return EmptyArray<string>.Instance;

            var copy = new string[strings.Length];
            using (var accessor = SharedStringCache.Instance.BeginAccess())
            {
                for (var i = 0; i < strings.Length; i++)
                    copy[i] = accessor.Get(strings[i]);
                return copy;
            }
        }

        public static string[] GetCachedCopy(this string[] strings, StringCache.LockedAccessor accessor)
        {
            if (strings is null)
                return null;

            if (strings.Length == 0)
                return EmptyArray<string>.Instance;

            var copy = new string[strings.Length];
            for (var i = 0; i < strings.Length; i++)
                copy[i] = accessor.Get(strings[i]);
            return copy;
        }
    }
}
