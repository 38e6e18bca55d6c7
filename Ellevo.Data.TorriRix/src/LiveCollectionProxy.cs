using System;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A live collection created on first use: <see cref="Force"/> creates it, <see cref="Refresh"/> reloads it.
    /// </summary>
    internal interface LiveCollectionProxy : IDisposable
    {
        void Refresh();
        bool Force();
    }
}
