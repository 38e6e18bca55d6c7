using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Outcome of uploading a price to the server.
    /// </summary>
    public interface UploadPriceResult : WithSynchronizationStatus, IDisposable
    {
    }
}
