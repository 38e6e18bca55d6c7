using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The live entry of a <see cref="LiveAndStaticCache{TKey, TValue, TLive, TStatic, TPayload}"/>: hands out one view per synchronization context.
    /// </summary>
    internal interface LiveCacheInstance<out T>
    {
        T GetPerContextView(SyncContextKey syncContext);
    }
}
