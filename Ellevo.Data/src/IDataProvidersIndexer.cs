/*
 * Indexes data providers: callers check Ready or handle OnReady, then read all or permissioned
 * providers, or look providers up by words.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Index of the data providers
    /// </summary>
    public interface IDataProvidersIndexer
    {
        bool Ready { get; }
        event Action<bool> OnReady;
        DataProvider[] AllDataProviders { get; }
        DataProvider[] PermissionedDataProviders { get; }
        IEnumerable<DataProvider> GetDataProvidersForWords(IEnumerable<string> words, bool showUnpermissioned);
    }
}
