/*
 * Wraps a keyed live-and-static cache so that it holds a single entry for callers that have no
 * key. Every call passes this wrapper itself as the key. The inner cache's factory callbacks
 * ignore that key and forward to the handlers given at construction. The optional expiration
 * interval goes straight to the inner cache.
 */
using QuadeRex;
using System;

namespace Ellevo.Data.TorriRix
{
  internal class SingleDataLiveAndStaticCache<TValue, TLive, TStatic, TPayload> where TLive : class, LiveCacheInstance<TValue> where TStatic : class, TValue
  {
    private readonly MakeLiveInstanceHandler _makeLiveInstanceHandler;
    private readonly MakeStaticInstanceHandler _makeStaticInstanceHandler;
    private readonly LiveAndStaticCache<object, TValue, TLive, TStatic, TPayload> _cache;

    public SingleDataLiveAndStaticCache(MakeLiveInstanceHandler makeLiveInstanceHandler, MakeStaticInstanceHandler makeStaticInstanceHandler, TimeSpan? expirationInterval = null)
    {
      _cache = new LiveAndStaticCache<object, TValue, TLive, TStatic, TPayload>(MakeLiveInstance, MakeStaticInstance, expirationInterval);
      _makeLiveInstanceHandler = makeLiveInstanceHandler ?? throw new ArgumentNullException(nameof(makeLiveInstanceHandler));
      _makeStaticInstanceHandler = makeStaticInstanceHandler ?? throw new ArgumentNullException(nameof(makeStaticInstanceHandler));
    }

    public void Purge() => _cache.Purge();

    public bool TryGetLiveInstance(out TLive liveInstance) => _cache.TryGetLiveInstance(this, out liveInstance);

    public bool TryGetStaticInstance(out TStatic staticInstance) => _cache.TryGetStaticInstance(this, out staticInstance);

    public TValue Get(SyncContextKey syncContextKey, object createState = null, bool forceRefresh = false) => _cache.Get(this, syncContextKey, createState, forceRefresh);

    /// <summary>
    /// The key argument is always this wrapper, so it is dropped before calling the handler.
    /// </summary>
    private TLive MakeLiveInstance(object _, object createState, Action onReleased, Action<TPayload> onLoaded) => _makeLiveInstanceHandler(createState, onReleased, onLoaded);

    private TStatic MakeStaticInstance(object _, TPayload payload) => _makeStaticInstanceHandler(payload);

    /// <summary>
    /// createState is whatever was passed to Get, while onReleased and onLoaded are supplied by the
    /// inner cache.
    /// </summary>
    public delegate TLive MakeLiveInstanceHandler(object createState, Action onReleased, Action<TPayload> onLoaded);

    public delegate TStatic MakeStaticInstanceHandler(TPayload payload);
  }
}
