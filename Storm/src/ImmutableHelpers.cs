/*
 * Interns instances: the first object stored for a value is returned for every later equal one,
 * using T's own equality and hash.
 */
using System.Collections.Generic;

namespace Storm;

internal static class ImmutableHelpers<T> where T : class
{
    public static T Intern(T immutable)
    {
        if (!_unique.TryGetValue(immutable, out var found))
        {
            found = immutable;
            _unique.Add(immutable, immutable);
        }

        return found;
    }

    private static readonly Dictionary<T, T> _unique = new();
}
