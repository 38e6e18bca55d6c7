using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Observable price format
    /// </summary>
    public interface LivePriceFormat : PriceFormat, WithSynchronizationStatus, IDisposable
    {
        LivePriceFormat Clone();
    }
}
