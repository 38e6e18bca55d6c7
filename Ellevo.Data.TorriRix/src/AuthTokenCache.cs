/*
 * Caches two credential strings fetched over the Avalanche connection of a GvIpcMarketConnection:
 * an authentication token and a public key. Requests go to a LiveAndStaticCache keyed by
 * TokenType, whose live factory builds a LiveKeyInstance for a type. That instance creates a
 * CredentialsTokenHub on demand; the hub starts the matching Avalanche query when constructed and
 * hands out per-synchronization-context views of its result. Accepted results flow back to the
 * cache through onLoaded, and when a hub is released the instance forgets it, so the next request
 * starts a new query.
 */
using Ellevo.Connectivity.AvalancheClient;
using QuadeRex;
using System;

namespace Ellevo.Data.TorriRix
{
    internal sealed class AuthTokenCache
    {
        private readonly GvIpcMarketConnection _marketConnection;

        private readonly LiveAndStaticCache<TokenType, SynchronizedResult<string>, LiveKeyInstance, StaticSynchronizedResult<string>, string> _keyCache;

        /// <summary>
        /// connection must not be null. expirationInterval defaults to one hour and is passed to
        /// the cache, which applies it.
        /// </summary>
        public AuthTokenCache(GvIpcMarketConnection connection, TimeSpan? expirationInterval = null)
        {
            _marketConnection = connection ?? throw new ArgumentNullException(nameof(connection));

            _keyCache = new LiveAndStaticCache<TokenType, SynchronizedResult<string>, LiveKeyInstance, StaticSynchronizedResult<string>, string>(
                MakeLiveDataSourcesInstance,
                MakeStaticDataSourcesInstance,
                expirationInterval ?? TimeSpan.FromHours(1));
        }

        /// <summary>
        /// createState is not used. onReleased and onLoaded come from the cache and are forwarded,
        /// so the hub can report its release and its loaded value back.
        /// </summary>
        private LiveKeyInstance MakeLiveDataSourcesInstance(TokenType keyType, object createState, Action onReleased, Action<string> onLoaded)
        {
            return new LiveKeyInstance(_marketConnection, keyType, onReleased, onLoaded);
        }

        /// <summary>
        /// Wraps a string the cache already holds in a ready result, without any query.
        /// </summary>
        private StaticSynchronizedResult<string> MakeStaticDataSourcesInstance(TokenType keyType, string key)
        {
            return new StaticSynchronizedResult<string>(key);
        }

        /// <summary>
        /// Delegates to the cache; the cache decides which entries are dropped.
        /// </summary>
        public void Purge()
        {
            _keyCache.Purge();
        }

        /// <summary>
        /// Both getters pass null as create state, which MakeLiveDataSourcesInstance does not use.
        /// </summary>
        public SynchronizedResult<string> GetAuthenticationToken(SyncContextKey syncContext)
        {
            return _keyCache.Get(TokenType.AuthenticationToken, syncContext, null);
        }

        public SynchronizedResult<string> GetPublicKey(SyncContextKey syncContext)
        {
            return _keyCache.Get(TokenType.PublicKey, syncContext, null);
        }

        /// <summary>
        /// Holds at most one hub at a time. _syncKey serialises creating the hub against clearing
        /// it, so the two cannot interleave.
        /// </summary>
        private class LiveKeyInstance : LiveCacheInstance<SynchronizedResult<string>>
        {
            private readonly GvIpcMarketConnection _marketConnection;
            private readonly Action _onReleased;
            private readonly Action<string> _onLoaded;
            private readonly TokenType _keyType;
            private CredentialsTokenHub _dataSourcesHub;

            private readonly object _syncKey = new object();

            public LiveKeyInstance(GvIpcMarketConnection marketConnection, TokenType keyType, Action onReleased, Action<string> onLoaded)
            {
                _marketConnection = marketConnection ?? throw new ArgumentNullException(nameof(marketConnection));
                _keyType = keyType;
                _onReleased = onReleased;
                _onLoaded = onLoaded ?? throw new ArgumentNullException(nameof(onLoaded));
            }

            public SynchronizedResult<string> GetPerContextView(SyncContextKey syncContext)
            {
                lock (_syncKey)
                {
                    // The first caller's context becomes the hub's home context. Callers from
                    // other contexts get their own views of the same hub and query.
                    if (_dataSourcesHub == null)
                        _dataSourcesHub = new CredentialsTokenHub(_marketConnection, syncContext, _keyType, HandleHubReleased, _onLoaded);

                    return _dataSourcesHub.GetPerContextView(syncContext);
                }
            }

            /// <summary>
            /// Clearing the field lets the next GetPerContextView create a fresh hub, and with it a
            /// fresh query. The cache's release callback is invoked while the lock is still held.
            /// </summary>
            private void HandleHubReleased()
            {
                lock (_syncKey)
                {
                    _dataSourcesHub = null;
                    _onReleased?.Invoke();
                }
            }
        }
        /// <summary>
        /// Issues one Avalanche query when constructed, chosen by token type. The per-context views
        /// created through the overrides below share its outcome.
        /// </summary>
        private sealed class CredentialsTokenHub : LiveResultHubBase<string, SynchronizedResult<string>, SynchronizedResult<string>>
        {
            private readonly Action _onReleased;
            private readonly Action<string> _onLoaded;

            public CredentialsTokenHub(GvIpcMarketConnection connection, SyncContextKey homeContext, TokenType keyType, Action onReleased, Action<string> onLoaded)
                : base(homeContext, null)
            {
                _onReleased = onReleased;
                _onLoaded = onLoaded ?? throw new ArgumentNullException(nameof(onLoaded));

                var avalancheConnection = (connection ?? throw new ArgumentNullException(nameof(connection))).AvalancheConnection;

                // An unsupported TokenType throws before any query is issued.
                var response =
                    keyType switch
                    {
                        TokenType.AuthenticationToken => AvalancheQueries.GenerateToken(avalancheConnection).Select<string>(),
                        TokenType.PublicKey => AvalancheQueries.GetPublicKey(avalancheConnection).Select<string>(),
                        _ => throw new InvalidOperationException($"Unsupported credentials token type: {keyType}")
                    };

                Query = response.ToSynchronizedResult(true);
            }

            protected override SynchronizedResult<string> CreatePerContextView(
                SyncContextKey syncContext,
                Action onReleased,
                SynchronizationStatus status,
                string errorMessage,
                int? errorCode)
            {
                return new LiveSynchronizedResultPerContextView<string>(syncContext, onReleased, status, errorMessage, errorCode, null);
            }

            protected override SynchronizedResult<string> CreateStaticView(
                string result,
                SynchronizationStatus status,
                string errorMessage,
                int? errorCode)
            {
                return new StaticSynchronizedResult<string>(status, errorMessage, errorCode, result);
            }

            /// <summary>
            /// Forwards each accepted result to the cache's onLoaded callback.
            /// </summary>
            protected override void OnResult(string result)
            {
                _onLoaded(result);
            }

            /// <summary>
            /// The base release runs first, then the owner's callback, which in LiveKeyInstance
            /// clears its hub reference.
            /// </summary>
            protected override void OnReleased()
            {
                base.OnReleased();
                _onReleased?.Invoke();
            }

            /// <summary>
            /// Only an Ok status yields a result. Every other status reports false with a null
            /// result.
            /// </summary>
            protected override bool TryHandleQueryResult(SynchronizedResult<string> query, out string result)
            {
                if (query.Status == SynchronizationStatus.Ok)
                {
                    result = query.Result;
                    return true;
                }

                result = null;
                return false;
            }
        }

        private enum TokenType
        {
            AuthenticationToken,
            PublicKey
        }
    }
}
