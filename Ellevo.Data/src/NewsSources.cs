using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Ellevo.Data
{
    /// <summary>
    /// News sources the user is permissioned for.
    /// </summary>
    public interface NewsSources : WithSynchronizationStatus, INotifyCollectionChanged, IList<NewsSource>, IDisposable
    {
    }
}
