using System;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// The body of a <see cref="ResponseMessage"/>: binary rows or a JSON document.
    /// </summary>
    public interface Payload
    {
        void Match(Action<BinaryPayload> binary, Action<JsonPayload> json);
    }
}
