using System;

namespace Ellevo.Data
{
    public interface DisposableLiveMap<K, V> : LiveMap<K, V>, IDisposable
    {
    }
}
