using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Observable list of items
    /// </summary>
    public interface LiveList<out T> : WithSynchronizationStatus, WithErrorCode, IRefreshable
    {
        IEnumerable<T> Items { get; }
    }
}
