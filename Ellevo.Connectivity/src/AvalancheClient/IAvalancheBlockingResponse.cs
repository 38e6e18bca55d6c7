using System.Collections.Generic;

namespace Ellevo.Connectivity.AvalancheClient
{
    public interface IAvalancheBlockingResponse<out R> : IAvalancheResponse<IEnumerable<R>>, IEnumerable<R>
    {
    }
}
