using System;
using System.Collections.Concurrent;
using System.Windows;

namespace Ellevo.Presentation
{
    /// <summary>
    /// Loads each resource dictionary once per pack URI and hands the same instance to every caller.
    /// </summary>
    public static class SharedResourceDictionaryCache
    {
        private static readonly ConcurrentDictionary<string, ResourceDictionary> __cache = new ConcurrentDictionary<string, ResourceDictionary>(StringComparer.OrdinalIgnoreCase);

        public static ResourceDictionary GetOrAdd(string uri) =>
            __cache.GetOrAdd(uri, key => new ResourceDictionary { Source = new Uri(key, UriKind.Absolute) });
    }
}
