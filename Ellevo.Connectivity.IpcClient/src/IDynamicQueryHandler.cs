using System;
using System.Threading;

using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The subscription behind a <see cref="LiveDynamicObjectBase"/>: the fields it asked for and
    /// the context its updates come in.
    /// </summary>
    internal interface IDynamicQueryHandler : IDisposable
    {
        ReadOnlyArray<string> QueryFields { get; }

        SynchronizationContext CapturedContext { get; }
    }
}
