using System;

namespace Ellevo.Connectivity.AvalancheClient
{
    public interface IAvalancheResponse<out TResult> : IDisposable
    {
        void Refresh();

        TResult GetResult();
    }
}
