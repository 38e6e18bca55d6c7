using System;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// One logged-in link to one server.
    /// </summary>
    internal interface ISingleServerConnection : IDisposable
    {
        string Host { get; }

        int Port { get; }

        bool PasswordExpired { get; }

        void Send(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte> dataBlock);

        void SendHeartbeat(int id);
    }
}
