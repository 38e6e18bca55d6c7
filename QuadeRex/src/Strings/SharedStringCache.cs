/*
 * Deduplicates equal strings so callers can hold one shared instance per distinct value.
 * StringCache keeps the first instance stored for each value and returns that instance on later
 * lookups. Get takes the dictionary's lock for each call. BeginAccess hands out a LockedAccessor
 * that holds the same lock until Dispose, so a batch of lookups locks only once. SharedStringCache
 * exposes a single process-wide StringCache.
 */
using System.Collections.Generic;
using System.Threading;

namespace QuadeRex.Strings
{
    public static class SharedStringCache
    {
        public static StringCache Instance { get; } = new();
    }

    public sealed class StringCache
    {
        private readonly Dictionary<string, string> _strings;

        public StringCache() => _strings = new Dictionary<string, string>();

        public string Get(string str)
        {
            // Null and empty inputs return without touching the dictionary or its lock.
            if (str is null)
                return null;
            if (str.Length == 0)
                return string.Empty;
            lock (_strings)
            {
                if (_strings.TryGetValue(str, out var stored))
                    return stored;
                _strings[str] = str;
                return str;
            }
        }

        public LockedAccessor BeginAccess() => new(_strings);

        public readonly struct LockedAccessor : System.IDisposable
        {
            private readonly Dictionary<string, string> _strings;

            internal LockedAccessor(Dictionary<string, string> strings)
            {
                _strings = strings;
                Monitor.Enter(_strings);
            }

            public string Get(string str)
            {
                if (str is null)
                    return null;
                if (str.Length == 0)
                    return string.Empty;
                if (_strings.TryGetValue(str, out var stored))
                    return stored;
                _strings[str] = str;
                return str;
            }

            public void Dispose() => Monitor.Exit(_strings);
        }
    }
}
