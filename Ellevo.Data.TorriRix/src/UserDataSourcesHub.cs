/*
 * Caches the list of user data sources read by an Avalanche query over a GvIpcMarketConnection.
 * DataSourcesCache gives a SingleDataLiveAndStaticCache two factories. One builds a
 * LiveDataSourcesInstance, which lazily opens a DataSourcesHub that runs the query and serves
 * per-context views. The other wraps a loaded array as a static result. When the hub accepts a
 * query result, it calls the onLoaded callback handed down from the cache. When it is released,
 * the live instance drops its hub and reports the release upward.
 */
using QuadeRex;
using QuadeRex.Collections;
using System;
using QuadeRex.Functional;
using System.Collections.Generic;
using Ellevo.Connectivity.AvalancheClient;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// Has no members of its own; it only encloses DataSourcesCache.
	/// </summary>
	public class UserDataSourcesHub
	{
		public UserDataSourcesHub()
		{

		}

		public class DataSourcesCache
		{
			/// <summary>
			/// Per the factory signatures, the type arguments are the view handed to callers, the
			/// live instance, the static snapshot, and the raw array used to build that snapshot.
			/// </summary>
			private readonly SingleDataLiveAndStaticCache<SynchronizedResult<ReadOnlyArray<UserDataSource>>, LiveDataSourcesInstance, StaticSynchronizedResult<ReadOnlyArray<UserDataSource>>, ReadOnlyArray<UserDataSource>> _cache;
			private readonly GvIpcMarketConnection _marketConnection;

			public void Purge()
			{
				_cache.Purge();
			}

			public SynchronizedResult<ReadOnlyArray<UserDataSource>> GetUserDataSources(SyncContextKey syncContextKey, bool forceRefresh = false)
			{
				return _cache.Get(syncContextKey, null, forceRefresh);
			}

			/// <summary>
			/// Looks only at the static snapshot and starts no query. On a miss, the out value is a
			/// ReadOnlyArray converted from a null array, and the result is false.
			/// </summary>
			public bool TryGetCachedUserDataSources(out ReadOnlyArray<UserDataSource> userDataSources)
			{
				StaticSynchronizedResult<ReadOnlyArray<UserDataSource>> rsp;
				if (_cache.TryGetStaticInstance(out rsp))
				{
					userDataSources = rsp.Result;
					return true;
				}
				userDataSources = (UserDataSource[])null;
				return false;
			}

			public DataSourcesCache(GvIpcMarketConnection marketConnection)
			{
				_marketConnection = marketConnection ?? throw new ArgumentNullException(nameof(marketConnection));

				_cache = new SingleDataLiveAndStaticCache<SynchronizedResult<ReadOnlyArray<UserDataSource>>, LiveDataSourcesInstance, StaticSynchronizedResult<ReadOnlyArray<UserDataSource>>, ReadOnlyArray<UserDataSource>>(MakeLiveDataSourcesInstance, MakeStaticDataSourcesInstance, TimeSpan.FromMinutes(5));
			}

			/// <summary>
			/// createState is ignored; the cache's onReleased and onLoaded callbacks pass straight
			/// through to the live instance and from there to its hub.
			/// </summary>
			private LiveDataSourcesInstance MakeLiveDataSourcesInstance(object createState, Action onReleased, Action<ReadOnlyArray<UserDataSource>> onLoaded)
			{
				return new LiveDataSourcesInstance(_marketConnection, onReleased, onLoaded);
			}

			private StaticSynchronizedResult<ReadOnlyArray<UserDataSource>> MakeStaticDataSourcesInstance(ReadOnlyArray<UserDataSource> sources)
			{
				return new StaticSynchronizedResult<ReadOnlyArray<UserDataSource>>(sources);
			}

			private class LiveDataSourcesInstance : LiveCacheInstance<SynchronizedResult<ReadOnlyArray<UserDataSource>>>
			{
				private readonly GvIpcMarketConnection _marketConnection;
				private readonly Action _onReleased;
				private readonly Action<ReadOnlyArray<UserDataSource>> _onLoaded;
				private DataSourcesHub _dataSourcesHub;
				/// <summary>
				/// Guards _dataSourcesHub, so creating the hub and clearing it on release cannot
				/// interleave across threads.
				/// </summary>
				private readonly object Sync = new object();

				public LiveDataSourcesInstance(GvIpcMarketConnection marketConnection, Action onReleased, Action<ReadOnlyArray<UserDataSource>> onLoaded)
				{
					_marketConnection = marketConnection ?? throw new ArgumentNullException(nameof(marketConnection));
					_onReleased = onReleased;
					_onLoaded = onLoaded ?? throw new ArgumentNullException(nameof(onLoaded));
				}

				public SynchronizedResult<ReadOnlyArray<UserDataSource>> GetPerContextView(SyncContextKey syncContext)
				{
					lock (Sync)
					{
						// The first caller's context becomes the hub's home context; later callers
						// on other contexts share this hub and each get their own view from it.
						if (_dataSourcesHub == null)
						{
							_dataSourcesHub = new DataSourcesHub(_marketConnection, syncContext, HandleHubReleased, _onLoaded);
						}
						return _dataSourcesHub.GetPerContextView(syncContext);
					}
				}

				/// <summary>
				/// Clearing the field makes the next GetPerContextView build a fresh hub, which
				/// runs the query again. The cache is told through _onReleased while the lock is
				/// still held.
				/// </summary>
				private void HandleHubReleased()
				{
					lock (Sync)
					{
						_dataSourcesHub = null;
						_onReleased?.Invoke();
					}
				}
			}

			private sealed class DataSourcesHub : LiveResultHubBase<ReadOnlyArray<UserDataSource>, SynchronizedResult<ReadOnlyArray<UserDataSource>>, SynchronizedResult<IEnumerable<UserDataSource>>>
			{
				private readonly GvIpcMarketConnection _connection;
				private readonly Action _onReleased;
				private readonly Action<ReadOnlyArray<UserDataSource>> _onLoaded;

				public DataSourcesHub(GvIpcMarketConnection connection, SyncContextKey homeContext, Action onReleased, Action<ReadOnlyArray<UserDataSource>> onLoaded)
					: base(homeContext)
				{
					_connection = connection ?? throw new ArgumentNullException(nameof(connection));
					_onReleased = onReleased;
					_onLoaded = onLoaded ?? throw new ArgumentNullException(nameof(onLoaded));
					// Each query row becomes a UserDataSource built from its DataSource and
					// Description values, and the mapped sequence is exposed as a synchronized
					// result.
					Query = AvalancheQueries.GetUserDataSources(connection.AvalancheConnection)
						.Select(row => new UserDataSource(row.DataSource, row.Description))
						.ToSynchronizedResult();
				}

				protected override SynchronizedResult<ReadOnlyArray<UserDataSource>> CreatePerContextView(
					SyncContextKey syncContext,
					Action onReleased,
					SynchronizationStatus status,
					string errorMessage,
					int? errorCode)
				{
					return new LiveSynchronizedResultPerContextView<ReadOnlyArray<UserDataSource>>(syncContext, onReleased, status, errorMessage, errorCode, null);
				}

				protected override SynchronizedResult<ReadOnlyArray<UserDataSource>> CreateStaticView(
					ReadOnlyArray<UserDataSource> result,
					SynchronizationStatus status,
					string errorMessage,
					int? errorCode)
				{
					return new StaticSynchronizedResult<ReadOnlyArray<UserDataSource>>(status, errorMessage, errorCode, result);
				}

				protected override void OnResult(ReadOnlyArray<UserDataSource> result)
				{
					// Passes the accepted array up to the onLoaded callback given by the cache.
					_onLoaded.Invoke(result);
				}

				protected override void OnReleased()
				{
					// Base release logic runs first, then the live instance is told, and it drops
					// its reference to this hub.
					base.OnReleased();
					_onReleased?.Invoke();
				}

				protected override bool TryHandleQueryResult(SynchronizedResult<IEnumerable<UserDataSource>> query, out ReadOnlyArray<UserDataSource> result)
				{
					// Only an Updated status yields a result; copying into a ReadOnlyArray
					// materializes the enumerable. Any other status returns false with a
					// null-converted array.
					if (query.Status == SynchronizationStatus.Updated)
					{
						result = new ReadOnlyArray<UserDataSource>(query.Result);
						return true;
					}
					result = (UserDataSource[])null;
					return false;
				}
			}
		}
	}
}
