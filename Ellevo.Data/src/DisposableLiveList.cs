using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    public interface DisposableLiveList<T> : LiveList<T>, SynchronizedResult<IEnumerable<T>>, IDisposable
    {
    }
}
